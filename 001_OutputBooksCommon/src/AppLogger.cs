/*
 * Appends timestamped lines to one named file under the logs directory and reads them back, either
 * whole or as a tail.
 */
using System;
using System.IO;

namespace OutputBooksCommon
{
    public class AppLogger
    {
        private readonly string _logFile;
        /// <summary>
        /// The lock is static, so all logger instances share it and writes to different files are
        /// serialized too.
        /// </summary>
        private static readonly object _lock = new object();

        public AppLogger(string logFileName)
        {
            // Getting LogsDir goes through AppConfig.Load, so constructing a logger can create the
            // config file.
            Directory.CreateDirectory(AppPaths.LogsDir);
            _logFile = Path.Combine(AppPaths.LogsDir, logFileName);
        }

        public void Log(string message)
        {
            lock (_lock)
            {
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
                File.AppendAllText(_logFile, line + Environment.NewLine);
            }
        }

        public void LogError(string message, Exception ex = null)
        {
            string text = ex != null ? message + ": " + ex.Message : message;
            Log("ERROR: " + text);
        }

        public string ReadAll()
        {
            if (!File.Exists(_logFile)) return string.Empty;
            return File.ReadAllText(_logFile);
        }

        public string ReadLastLines(int count = 100)
        {
            if (!File.Exists(_logFile)) return string.Empty;
            var lines = File.ReadAllLines(_logFile);
            // With 250 lines and count 100, skip is 150 and the last 100 lines are joined. A file
            // shorter than count is returned in full.
            int skip = Math.Max(0, lines.Length - count);
            return string.Join(Environment.NewLine, System.Linq.Enumerable.Skip(lines, skip));
        }
    }
}
