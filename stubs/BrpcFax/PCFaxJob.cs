// Replacement for the outside fax library BrpcFax: talks to the device (the FaxDevice stand-in) in plain
// lines over TCP. Request: ON or OFF, the connect type and what the device needs, tab-separated; answer: a
// four-digit code; after 4003 the device may send "FAX\tfrom\tname\tnumber\treceive name\tpages", then a line
// "PAGE\tresolution\twidth\theight\tbase64 of the packed rows" a page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BrpcFax
{
    /// <summary>
    /// A PC-Fax receive job with one device: turns receive on or off and saves the faxes it receives
    /// </summary>
    public class PCFaxJob
    {
        #region constant

        /// <summary>
        /// A USB device is reached through the device stand-in on this machine
        /// </summary>
        private const string USBHOST = "127.0.0.1";
        private const int USBPORT = 54923;

        /// <summary>
        /// Milliseconds to wait for the device to connect and answer
        /// </summary>
        private const int TIMEOUT = 5000;

        #endregion

        #region vars

        private readonly FaxSetting setting = new FaxSetting();

        /// <summary>
        /// Guards client and cancelled
        /// </summary>
        private readonly object sync = new object();

        private TcpClient client;

        private bool cancelled;

        /// <summary>
        /// Raised for each status of the job
        /// </summary>
        public event EventHandler<FaxJobInfo> FaxDataHandler;

        #endregion

        /// <summary>
        /// The settings of the job
        /// </summary>
        public FaxSetting FaxSettingInfo()
        {
            return setting;
        }

        /// <summary>
        /// Turn PC-Fax receive on and wait for faxes, on a background thread
        /// </summary>
        public void ReceiveStart()
        {
            Start("ON");
        }

        /// <summary>
        /// Turn PC-Fax receive off, on a background thread
        /// </summary>
        public void FaxReceiveOff()
        {
            Start("OFF");
        }

        /// <summary>
        /// End the job: close the connection, and raise nothing more
        /// </summary>
        public void CancelStart()
        {
            lock (sync)
            {
                cancelled = true;
                client?.Close();
            }
        }

        private bool IsCancelled
        {
            get
            {
                lock (sync)
                {
                    return cancelled;
                }
            }
        }

        private void Start(string request)
        {
            var thread = new Thread(() => Run(request));
            thread.IsBackground = true;
            thread.Start();
        }

        private void Raise(FaxJobInfo info)
        {
            if (!IsCancelled)
            {
                FaxDataHandler?.Invoke(this, info);
            }
        }

        /// <summary>
        /// Connect, send the request, pass on the answer; after 4003 receive faxes until the job ends
        /// </summary>
        private void Run(string request)
        {
            var lan = setting.ConnectType == FaxConnectType.LAN;
            var host = lan ? setting.IPAdress : USBHOST;
            var port = lan ? setting.PortName : USBPORT;
            var expect = request == "ON" ? "4003" : "4004";
            var word = "RECEIVE" + request + "_";
            request += "\t" + setting.ConnectType + "\tMODEL=" + setting.ModelName;
            switch (setting.ConnectType)
            {
                case FaxConnectType.LAN:
                    request += "\tPC=" + setting.PcName + "\tNODE=" + setting.NodeName;
                    break;
                case FaxConnectType.USB:
                    request += "\tVID=" + setting.Vid + "\tPID=" + setting.Pid;
                    break;
                default:
                    request += "\tCOM=" + setting.ComName;
                    break;
            }

            BRLog.Log.Write("Start connect " + host + ":" + port);
            try
            {
                TcpClient tcp;
                lock (sync)
                {
                    if (cancelled)
                    {
                        return;
                    }

                    tcp = client = new TcpClient();
                }

                if (!tcp.ConnectAsync(host, port).Wait(TIMEOUT))
                {
                    throw new TimeoutException("No connection");
                }

                var stream = tcp.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.WriteLine(request);
                writer.Flush();
                BRLog.Log.Write("Send " + request);

                var answer = reader.ReadLineAsync();
                if (!answer.Wait(TIMEOUT))
                {
                    throw new TimeoutException("No answer");
                }

                var code = answer.Result;
                if (code == null)
                {
                    throw new IOException("The printer closed the connection");
                }

                BRLog.Log.Write("Receive " + code);
                BRLog.Log.expectValue = expect;
                BRLog.Log.recvValue = code;
                Raise(new FaxJobInfo { ErrorMessage = word + code });
                if (code != "4003")
                {
                    return;
                }

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("FAX\t", StringComparison.Ordinal))
                    {
                        Receive(reader, line.Split('\t'));
                    }
                }

                throw new IOException("The printer closed the connection");
            }
            catch (Exception e)
            {
                if (!IsCancelled)
                {
                    BRLog.Log.Write("Connect error: " + e.Message);
                    Raise(new FaxJobInfo { ErrorMessage = "2006" });
                }
            }
            finally
            {
                lock (sync)
                {
                    client?.Close();
                }

                BRLog.Log.Write("End connect " + host + ":" + port);
            }
        }

        /// <summary>
        /// Receive one fax: START, then the pages saved as one TIFF file, then END
        /// </summary>
        /// <param name="head">FAX, from-info, station name, station fax number, receive name, page count</param>
        private void Receive(StreamReader reader, string[] head)
        {
            var info = new FaxJobInfo
            {
                ErrorMessage = "END",
                RXDatatime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture),
                RXFromInfo = head[1],
                RXStationIdName = head[2],
                RXStationIdFaxNum = head[3],
                RecevieName = head[4]
            };

            Raise(new FaxJobInfo { ErrorMessage = "START" });
            if (IsCancelled)
            {
                return;
            }

            var pages = new List<(int Width, int Height, byte[] Data)>();
            for (var i = int.Parse(head[5], CultureInfo.InvariantCulture); i > 0; i--)
            {
                var page = reader.ReadLine().Split('\t');
                var data = Convert.FromBase64String(page[4]);
                info.ListReslution.Add(page[1]);
                info.RXFinishByte += data.Length;
                pages.Add((int.Parse(page[2], CultureInfo.InvariantCulture), int.Parse(page[3], CultureInfo.InvariantCulture), data));
            }

            info.RXFinishPageCount = pages.Count;
            try
            {
                info.RXFileName = TiffWriter.Save(setting.FaxRXFolder, pages);
            }
            catch (Exception e)
            {
                BRLog.Log.Write("Save error: " + e.Message);
                Raise(new FaxJobInfo { ErrorMessage = "RXSAVE_3005" });
                return;
            }

            BRLog.Log.Write("Saved " + info.RXFileName);
            Raise(info);
        }
    }
}
