// Stand-in for the main program PCFAXRX: starts one engine, prints what it writes to the pipe.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace PCFAXRX
{
    /// <summary>
    /// Usage: PCFAXRX ARG1 .. ARG12, the engine's arguments after the pipe handle
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 12)
            {
                Console.Error.WriteLine("usage: PCFAXRX log lan|usb model node|vid ip|pid folder filetype okflg applyflg pcname on applydlg");
                return 2;
            }

            var engine = Path.Combine(AppContext.BaseDirectory, "..", "IxdaZo", "IxdaZo.exe");
            using (var pipe = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
            {
                var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
                start.ArgumentList.Add(engine);
                start.ArgumentList.Add(pipe.GetClientHandleAsString());
                foreach (var arg in args)
                {
                    start.ArgumentList.Add(arg);
                }

                using (var process = Process.Start(start))
                {
                    // The engine echoes its arguments on standard output; only the pipe is its answer.
                    process.OutputDataReceived += (sender, e) => { };
                    process.BeginOutputReadLine();
                    pipe.DisposeLocalCopyOfClientHandle();
                    using (var reader = new StreamReader(pipe))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Console.WriteLine(line);
                        }
                    }

                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
        }
    }
}
