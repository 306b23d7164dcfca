// Stand-in for the device (the printer with its fax line): answers BrpcFax's requests on loopback and can send one fax.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FaxDevice
{
    /// <summary>
    /// Usage: FaxDevice [--port N] [--answer CODE | --silent] [--from TEXT] [--name TEXT] [--number TEXT]
    /// [--resolution RES] [--page FILE.pbm] ...; --resolution is the resolution of the pages that follow it
    /// </summary>
    class Program
    {
        #region vars

        private static string answer;

        private static bool silent;

        private static readonly Dictionary<string, string> sender = new Dictionary<string, string>
        {
            { "--from", string.Empty }, { "--name", string.Empty }, { "--number", string.Empty }
        };

        /// <summary>
        /// The fax's PAGE lines, sent once, after the first 4003
        /// </summary>
        private static readonly List<string> pages = new List<string>();

        private static int faxSent;

        #endregion

        static void Main(string[] args)
        {
            var port = 54923;
            var resolution = "Standard";
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(args[++i]);
                        break;
                    case "--answer":
                        answer = args[++i];
                        break;
                    case "--silent":
                        silent = true;
                        break;
                    case "--resolution":
                        resolution = args[++i];
                        break;
                    case "--page":
                        pages.Add(ReadPage(args[++i], resolution));
                        break;
                    default:
                        sender[args[i]] = args[++i];
                        break;
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answer one request, send the fax after a 4003, and wait for the connection to close
        /// </summary>
        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    var request = reader.ReadLine();
                    Console.WriteLine("request: " + request);
                    if (request != null && !silent)
                    {
                        var code = answer ?? (request.StartsWith("OFF") ? "4004" : "4003");
                        writer.WriteLine(code);
                        Console.WriteLine("answer: " + code);
                        if (code == "4003" && pages.Count > 0 && Interlocked.Exchange(ref faxSent, 1) == 0)
                        {
                            writer.WriteLine(string.Join("\t", "FAX", sender["--from"], sender["--name"], sender["--number"], "Unknown", pages.Count));
                            pages.ForEach(writer.WriteLine);
                            Console.WriteLine("fax sent: " + pages.Count + " pages");
                        }
                    }

                    while (reader.ReadLine() != null)
                    {
                    }
                }
            }
            catch (IOException)
            {
            }

            Console.WriteLine("connection closed");
        }

        /// <summary>
        /// Read a PBM (P4) image into a PAGE line: resolution, width, height, the packed rows in base64
        /// </summary>
        private static string ReadPage(string path, string resolution)
        {
            var bytes = File.ReadAllBytes(path);
            var fields = new string[3];
            var pos = 0;
            for (var i = 0; i < fields.Length; i++)
            {
                while (char.IsWhiteSpace((char)bytes[pos]) || bytes[pos] == '#')
                {
                    pos = bytes[pos] == '#' ? Array.IndexOf(bytes, (byte)'\n', pos) : pos + 1;
                }

                var start = pos;
                while (!char.IsWhiteSpace((char)bytes[pos]))
                {
                    pos++;
                }

                fields[i] = Encoding.ASCII.GetString(bytes, start, pos - start);
            }

            if (fields[0] != "P4")
            {
                throw new InvalidDataException(path + " is not a PBM (P4) image");
            }

            var width = int.Parse(fields[1]);
            var height = int.Parse(fields[2]);
            var data = Convert.ToBase64String(bytes, pos + 1, (width + 7) / 8 * height);
            return string.Join("\t", "PAGE", resolution, width, height, data);
        }
    }
}
