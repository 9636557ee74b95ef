// Stand-in for the maker's logging library (Zennorio.Log): not served, so a small replacement
// with the members that the programs call. Writes to the console and, once a folder is set and
// log files are allowed, to a log file of the day in that folder.
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Zennorio.Log
{
    public static class FLog
    {
        private static readonly object fileLock = new object();

        /// <summary>
        /// While false, no log file is created (messages still go to the console).
        /// </summary>
        public static bool AllowCreatingLogFiles { get; set; } = true;

        /// <summary>
        /// The folder of the log files; null keeps logging to the console only.
        /// </summary>
        public static string LogDirPath { get; set; }

        /// <summary>
        /// Debug messages are dropped unless this is set; then every message also goes to this file.
        /// </summary>
        public static string DebugLogFilePath { get; set; }

        public static void Debug(string message, Exception ex = null, [CallerFilePath] string file = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0)
        {
            if (DebugLogFilePath != null) { Write("DEBUG", message, ex, file, method, line); }
        }

        public static void Info(string message, Exception ex = null, [CallerFilePath] string file = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0)
            => Write("INFO", message, ex, file, method, line);

        public static void Warn(string message, Exception ex = null, [CallerFilePath] string file = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0)
            => Write("WARN", message, ex, file, method, line);

        public static void Error(string message, Exception ex = null, [CallerFilePath] string file = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0)
            => Write("ERROR", message, ex, file, method, line);

        private static void Write(string level, string message, Exception ex, string file, string method, int line)
        {
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} [{Path.GetFileName(file)}:{line} {method}] {message}";
            if (ex != null) { text += Environment.NewLine + ex; }

            lock (fileLock)
            {
                Console.WriteLine(text);
                try
                {
                    if (DebugLogFilePath != null) { File.AppendAllText(DebugLogFilePath, text + Environment.NewLine); }
                    if (!AllowCreatingLogFiles || LogDirPath == null) { return; }
                    Directory.CreateDirectory(LogDirPath);
                    File.AppendAllText(Path.Combine(LogDirPath, $"{DateTime.Now:yyyy-MM-dd}.log"), text + Environment.NewLine);
                }
                catch (Exception)
                {
                    // A log that cannot be written must not break the caller.
                }
            }
        }
    }
}
