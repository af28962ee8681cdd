using System;
using System.IO;

namespace Calrivel
{
    /// <summary>
    /// Appends timestamped lines to the file "log" beside the program, the file that a support
    /// request attaches.
    /// </summary>
    public static class Log
    {
        private static readonly object fileLock = new object();

        public static void Add(string message)
        {
            try
            {
                lock (fileLock)
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
