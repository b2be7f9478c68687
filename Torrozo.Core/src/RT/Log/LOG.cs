/*
 * Writes timestamped, levelled lines to a daily file in the Logs folder, with the static LOG class
 * as the front callers use. All file work happens under one lock, so lines from many threads don't
 * mix.
 */
using System;
using System.IO;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Log
{
    /// <summary>
    /// Writes log lines into Logs/ under the working folder, one file a day.
    /// </summary>
    public class LogManager
    {
        private readonly object _locker = new object();
        private StreamWriter _writer;
        /// <summary>
        /// Null means not initialized or already terminated, so lines are dropped; "" means
        /// initialized with no file open; otherwise it holds the yyyyMMdd of the open file.
        /// </summary>
        private string _day;

        public void Initialize()
        {
            Directory.CreateDirectory("Logs");
            lock (_locker)
                _day = "";
        }

        public void Terminate()
        {
            lock (_locker)
            {
                _writer?.Dispose();
                _writer = null;
                _day = null;
            }
        }

        internal void Write(string level, string message)
        {
            lock (_locker)
            {
                if (_day == null)
                    return;
                var now = DateTime.Now;
                // The first line of a new day closes the old file and opens the dated one in
                // append mode, so a restart on the same day adds to it.
                if (_day != now.ToString("yyyyMMdd"))
                {
                    _writer?.Dispose();
                    _day = now.ToString("yyyyMMdd");
                    _writer = new StreamWriter(Path.Combine("Logs", "log" + _day + ".txt"), true) { AutoFlush = true };
                }
                try
                {
                    _writer.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}", now, level, message);
                }
                catch (ObjectDisposedException)
                {
                    // The file is closed once the program is ending.
                }
            }
        }
    }

    public static class LOG
    {
        public static void Info(string message) => Singleton<LogManager>.Instance.Write("INFO", message);

        public static void Write(string message) => Info(message);

        public static void Write(Exception ex) => Singleton<LogManager>.Instance.Write("ERROR", ex.ToString());

        public static void Error(string message, Exception ex = null)
        {
            Singleton<LogManager>.Instance.Write("ERROR", message + (ex == null ? "" : " " + ex));
        }
    }
}
