// Replacement for the outside log library BRLog: only the members that IxdaZo and BrpcFax call.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace BRLog
{
    /// <summary>
    /// Writes the engine's log, one file a process, in the folder BRLog under the temp folder
    /// </summary>
    public static class Log
    {
        #region vars

        /// <summary>
        /// Guards the log file and preLog
        /// </summary>
        private static readonly object sync = new object();

        /// <summary>
        /// Path of the log file, set by CreateLog
        /// </summary>
        private static string logPath;

        /// <summary>
        /// Write the log or not
        /// </summary>
        public static bool LogEnable { get; set; }

        /// <summary>
        /// The last line written
        /// </summary>
        public static string preLog = string.Empty;

        /// <summary>
        /// The value the fax library expected from the printer
        /// </summary>
        public static string expectValue = string.Empty;

        /// <summary>
        /// The value the fax library received from the printer
        /// </summary>
        public static string recvValue = string.Empty;

        #endregion

        /// <summary>
        /// Start a new log file and record the arguments, when LogEnable is set
        /// </summary>
        /// <param name="args">Arguments of the process</param>
        public static void CreateLog(string[] args)
        {
            if (!LogEnable)
            {
                return;
            }

            var folder = Path.Combine(Path.GetTempPath(), "BRLog");
            Directory.CreateDirectory(folder);
            var name = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            logPath = Path.Combine(folder, name + "_" + Process.GetCurrentProcess().Id + ".log");
            File.WriteAllText(logPath, string.Empty);
            Write("Arguments: " + string.Join(" ", args));
        }

        /// <summary>
        /// Append a time-stamped line, when LogEnable is set
        /// </summary>
        /// <param name="message">The line</param>
        public static void Write(string message)
        {
            lock (sync)
            {
                preLog = message ?? string.Empty;
                if (!LogEnable || logPath == null)
                {
                    return;
                }

                var stamp = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                File.AppendAllText(logPath, stamp + "\t" + preLog + Environment.NewLine);
            }
        }
    }
}
