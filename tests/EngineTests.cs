// End-to-end tests: the PCFAXRX stand-in starts the real engine, which talks to the FaxDevice stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdaZo.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose bracket every test.
    /// Tests run one at a time because of the assembly attribute above, which matters because they
    /// share DataFolder and the fixed device port.
    /// </summary>
    public class EngineTests : IDisposable
    {
        #region helpers

        /// <summary>
        /// Launch expects each program at Bin/&lt;name&gt;/&lt;name&gt;, one folder per program
        /// beside the test output.
        /// </summary>
        private static readonly string Bin = Path.Combine(AppContext.BaseDirectory, "..");

        /// <summary>
        /// The engine's data folder under Mono; a test starts without it, and one found there is kept aside
        /// </summary>
        private const string DataFolder = "/usr/share/PCFaxRx";

        private const string KeptDataFolder = DataFolder + ".kept";

        /// <summary>
        /// A fresh folder per test. Launch passes it as TMPDIR, so the BRLog folder that
        /// Path.GetTempPath yields in the launched processes lands here, and Log and Dispose find
        /// it.
        /// </summary>
        private readonly string temp = Directory.CreateTempSubdirectory("ixdazo").FullName;

        /// <summary>
        /// Lines PCFAXRX prints, which are the lines the engine wrote to its pipe.
        /// </summary>
        private readonly List<string> pipe = new List<string>();

        private readonly List<string> device = new List<string>();

        private Process rx;

        private Process fax;

        public EngineTests()
        {
            // Moved aside so each test starts without the data folder; Dispose deletes whatever
            // the test left there and moves this one back.
            if (Directory.Exists(DataFolder))
            {
                Directory.Move(DataFolder, KeptDataFolder);
            }
        }

        /// <summary>
        /// Standard output is collected line by line into output under a lock on the list, the same
        /// lock WaitFor takes. The null Data that marks the end of the stream is skipped.
        /// </summary>
        private static Process Launch(string program, IEnumerable<string> args, List<string> output, string temp)
        {
            var start = new ProcessStartInfo(Path.Combine(Bin, program, program)) { RedirectStandardOutput = true, RedirectStandardInput = true };
            args.ToList().ForEach(start.ArgumentList.Add);
            start.Environment["TMPDIR"] = temp;
            var process = Process.Start(start);
            process.OutputDataReceived += (sender, e) =>
            {
                lock (output)
                {
                    if (e.Data != null)
                    {
                        output.Add(e.Data);
                    }
                }
            };
            process.BeginOutputReadLine();
            return process;
        }

        private static List<string> WaitFor(List<string> output, Func<List<string>, bool> done, int seconds = 20)
        {
            // Polls every 100 ms. The check runs under the list's lock, and a copy is returned, so
            // the caller can read it while the handler keeps appending. On timeout the assertion
            // fails with all lines joined by "|".
            var watch = Stopwatch.StartNew();
            while (true)
            {
                lock (output)
                {
                    if (done(output))
                    {
                        return output.ToList();
                    }

                    Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out: " + string.Join("|", output));
                }

                Thread.Sleep(100);
            }
        }

        private void Device(params string[] args)
        {
            fax = Launch("FaxDevice", args, device, temp);
            // Returns only after the listener is up, so an engine started next cannot find the
            // port closed.
            WaitFor(device, o => o.Any(l => l.StartsWith("listening")));
        }

        /// <summary>
        /// Start the engine through PCFAXRX: LAN to the device on 127.0.0.1, unless args say otherwise
        /// </summary>
        private void Start(string on = "true", string apply = "0", string log = "1", string connect = "lan",
            string node = "null", string address = "127.0.0.1", string folder = null, string type = "0")
        {
            rx = Launch("PCFAXRX", new[] { log, connect, "MFC-TEST", node, address, folder ?? Path.Combine(temp, "fax"), type, "0", "0", "MYPC", on, apply }, pipe, temp);
        }

        private List<string> Pipe(Func<List<string>, bool> done)
        {
            return WaitFor(pipe, done);
        }

        private string Log()
        {
            // Single requires exactly one file in BRLog. The log's name carries the process id, so
            // a test must start only one logging engine.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(temp, "BRLog")).Single());
        }

        /// <summary>
        /// Whether the engine logs "Engine closed" within 10 seconds
        /// </summary>
        private bool EngineClosed()
        {
            // Polls the log every 100 ms for up to 10 seconds, then checks once more, so a close
            // logged just at the limit still counts.
            var watch = Stopwatch.StartNew();
            while (!Log().Contains("Engine closed") && watch.Elapsed.TotalSeconds < 10)
            {
                Thread.Sleep(100);
            }

            return Log().Contains("Engine closed");
        }

        /// <summary>
        /// Kill PCFAXRX, wait until the engine has closed itself, and put back the data folder kept aside
        /// </summary>
        public void Dispose()
        {
            if (rx != null && !rx.HasExited)
            {
                // Only PCFAXRX is killed. The engine, its child, must notice on its own and log
                // "Engine closed". The wait comes before temp, which holds that log, is deleted.
                rx.Kill();
                EngineClosed();
            }

            fax?.Kill();
            fax?.WaitForExit();
            Directory.Delete(temp, true);
            // Removes a data folder the test or the engine created, so the kept folder can be
            // moved back to the same path.
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }

            if (Directory.Exists(KeptDataFolder))
            {
                Directory.Move(KeptDataFolder, DataFolder);
            }
        }

        /// <summary>
        /// A PBM (P4) page of 16 x rows pixels
        /// </summary>
        private string Page(string name, int rows, out byte[] data)
        {
            // Two bytes per row give 16 pixels at one bit each, so 5 rows make 10 bytes.
            // Multiplying by 37 and truncating to a byte varies the bytes. The header carries a
            // "#" comment line, which the page reader must skip.
            data = Enumerable.Range(0, 2 * rows).Select(i => (byte)(i * 37)).ToArray();
            var path = Path.Combine(temp, name);
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("P4\n# page\n16 " + rows + "\n").Concat(data).ToArray());
            return path;
        }

        /// <summary>
        /// The image data of each page of an uncompressed little-endian TIFF
        /// </summary>
        private static List<byte[]> TiffPages(string path)
        {
            var b = File.ReadAllBytes(path);
            Assert.Equal("II*\0", Encoding.ASCII.GetString(b, 0, 4));
            var pages = new List<byte[]>();
            // Walks the IFD chain from the offset at byte 4. Each IFD is a two-byte count, 12-byte
            // entries, then the next offset, with 0 ending the chain. An entry's value sits 8
            // bytes into it, at ifd + 10 + 12 * i. Only a single strip per page is read: tag 273
            // gives its offset and tag 279 its length.
            for (var ifd = (int)BitConverter.ToUInt32(b, 4); ifd != 0; ifd = (int)BitConverter.ToUInt32(b, ifd + 2 + 12 * BitConverter.ToUInt16(b, ifd)))
            {
                var tags = Enumerable.Range(0, BitConverter.ToUInt16(b, ifd)).ToDictionary(i => BitConverter.ToUInt16(b, ifd + 2 + 12 * i), i => (int)BitConverter.ToUInt32(b, ifd + 10 + 12 * i));
                pages.Add(b.Skip(tags[273]).Take(tags[279]).ToArray());
            }

            return pages;
        }

        #endregion

        #region start

        [Theory]
        [InlineData("1", "wifi", "0", "ConnectType Error")]
        [InlineData("1", "lan", "x", "Parameter Error")]
        [InlineData("0", "wifi", "0", null)]
        public void BadArguments_Answer0000_AndTheLogSaysWhy(string log, string connect, string type, string why)
        {
            // With log "0" the engine must write no BRLog folder at all, which is the null case.
            // Once the process has exited, Pipe(o => true) returns at once with what was printed.
            Start(log: log, connect: connect, type: type);
            Assert.True(rx.WaitForExit(20000));
            Assert.Equal(new[] { "0000" }, Pipe(o => true));
            Assert.Equal(why != null, Directory.Exists(Path.Combine(temp, "BRLog")));
            if (why != null)
            {
                Assert.Contains(why, Log());
            }
        }

        /// <summary>
        /// The engine closes and deletes the user's entries in RunningDevice.xml, creating the data folder where it is missing
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EngineClosesWhenPcfaxrxGoes(bool dataFolder)
        {
            if (dataFolder)
            {
                Directory.CreateDirectory(DataFolder);
                // A RunningDevice.xml with a Device entry under the current user; after the engine
                // closes, no Device may remain. Without it, the final read still needs the file,
                // so the engine must create it.
                File.WriteAllText(Path.Combine(DataFolder, "RunningDevice.xml"), "<Roots><Root UserName=\"" + Environment.UserName + "\"><Device /></Root></Roots>");
            }

            Device();
            Start();
            Pipe(o => o.Contains("4003"));
            rx.Kill();
            Assert.True(EngineClosed());
            // The device seeing its connection close shows the engine ended its receive job too.
            WaitFor(device, o => o.Contains("connection closed"));
            Assert.DoesNotContain("<Device", File.ReadAllText(Path.Combine(DataFolder, "RunningDevice.xml")));
        }

        #endregion

        #region device

        [Theory]
        [InlineData("true", "4003", "127.0.0.1")]
        [InlineData("false", "4004", null)]
        public void Lan_ReceiveOnAndOff(string on, string code, string ip)
        {
            Device();
            Start(on: on, node: "BRN001");
            var lines = Pipe(o => o.Count >= (ip == null ? 1 : 2));
            Assert.Equal(new[] { code, ip }.Where(l => l != null), lines);
            // The request line must carry the pcname, model and node arguments.
            Assert.Contains(device, l => l.Contains("PC=MYPC") && l.Contains("MODEL=MFC-TEST") && l.Contains("NODE=BRN001"));
        }

        [Theory]
        [InlineData("04f9", "0123", "PID=0123")]
        [InlineData("COM3", "COM3", "COM=COM3")]
        public void Usb_ReceiveOn_WithoutIp(string vid, string pid, string sent)
        {
            Device();
            // For USB the node and address arguments carry vid and pid. The COM3 case expects a
            // COM= request instead of VID and PID.
            Start(connect: "usb", node: vid, address: pid);
            Pipe(o => o.Contains("4003"));
            // Waits a second after 4003 so an IP line, if any, would have arrived; the assertion
            // then shows none came.
            Thread.Sleep(1000);
            Assert.Equal(new[] { "4003" }, Pipe(o => true));
            Assert.Contains(device, l => l.Contains(sent));
        }

        [Theory]
        [InlineData("2025", null, "Error_2025\tUsing by another PC")]
        [InlineData("2016", "MYPC", "Error_2016")]
        [InlineData("4000", "", null)]
        public void DeviceAnswersOtherCode_IsPassedOn(string code, string next, string log)
        {
            Device("--answer", code);
            Start();
            // 2025 gives only the code, 2016 the code then the PC name, and 4000 the code then an
            // empty line.
            var lines = Pipe(o => o.Count >= (next == null ? 1 : 2));
            Assert.Equal(new[] { code, next }.Where(l => l != null), lines);
            if (log != null)
            {
                Assert.Contains(log, Log());
                WaitFor(device, o => o.Contains("connection closed"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NoDeviceOrSilentDevice_Answers2006(bool silent)
        {
            if (silent)
            {
                Device("--silent");
            }

            Start();
            Assert.Equal(new[] { "2006" }, Pipe(o => o.Count > 0));
        }

        [Fact]
        public void SettingsDialogApply_CancelsAfter4003()
        {
            Device();
            // The last argument, applydlg, is "1"; the test expects the engine to end the job
            // after 4003, which closes the connection.
            Start(apply: "1");
            Pipe(o => o.Contains("4003"));
            WaitFor(device, o => o.Contains("connection closed"));
        }

        #endregion

        #region fax

        [Theory]
        [InlineData("ACME", "5551234", "ACME")]
        [InlineData(null, "5551234", "5551234")]
        [InlineData(null, null, "Unknown")]
        public void Fax_IsSavedAsTiff_AndReported(string name, string number, string senderLine)
        {
            // Two pages: 5 rows at Fine, then 3 rows at Standard, since --resolution applies to
            // the pages after it. Name and number are sent only when given, so the sender line
            // falls back from name to number to the device's "Unknown".
            var args = new List<string> { "--from", "HQ", "--resolution", "Fine", "--page", Page("1.pbm", 5, out var first), "--resolution", "Standard", "--page", Page("2.pbm", 3, out var second) };
            args.AddRange(name == null ? new string[0] : new[] { "--name", name });
            args.AddRange(number == null ? new string[0] : new[] { "--number", number });
            Device(args.ToArray());
            // This folder does not exist yet, so the engine must create both levels before saving.
            var folder = Path.Combine(temp, "new", "fax");
            Start(folder: folder);
            // Lines: 0 code, 1 IP, 2 START, 3 END, 5 from, 6 sender, 7 file name, 8 pages, 9 "0",
            // 10 bytes, 11 resolutions each followed by a comma, 12 folder. For example the bytes
            // are 10 + 6 = 16.
            var lines = Pipe(o => o.Count >= 13);
            Assert.Equal(new[] { "4003", "127.0.0.1", "START", "END" }, lines.Take(4));
            Assert.Equal(new[] { "HQ", senderLine }, lines.Skip(5).Take(2));
            Assert.Equal(new[] { "2", "0", (first.Length + second.Length).ToString(), "Fine,Standard,", folder }, lines.Skip(8));
            // The saved TIFF must hold each PBM page's packed rows unchanged, in order.
            Assert.Equal(new[] { first, second }, TiffPages(Path.Combine(folder, lines[7])));
        }

        [Fact]
        public void Fax_SaveFolderCannotBeCreated_Answers3006()
        {
            // A plain file named "plain" blocks creating the folder plain/fax, so saving fails,
            // and no .tif may appear anywhere under temp.
            File.WriteAllText(Path.Combine(temp, "plain"), string.Empty);
            Device("--page", Page("1.pbm", 2, out _));
            Start(folder: Path.Combine(temp, "plain", "fax"));
            Assert.Equal(new[] { "4003", "127.0.0.1", "3006" }, Pipe(o => o.Count >= 3));
            WaitFor(device, o => o.Contains("connection closed"));
            Assert.Empty(Directory.GetFiles(temp, "*.tif", SearchOption.AllDirectories));
        }

        [Fact]
        public void Fax_GoesToSaveFolderOfUserSetting()
        {
            var folder = Path.Combine(temp, "shared");
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(Path.Combine(DataFolder, "UserSetting.xml"), "<UserSetting><Share><User SaveFolder=\"" + folder + "\"/></Share></UserSetting>");
            Device("--page", Page("1.pbm", 2, out _));
            Start();
            var lines = Pipe(o => o.Count >= 13);
            Assert.Equal(folder, lines[12]);
            Assert.True(File.Exists(Path.Combine(folder, lines[7])));
        }

        #endregion
    }
}
