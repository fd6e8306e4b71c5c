/*
 * Appends timestamped lines to app.log under the user's LocalApplicationData\Welnovel folder. The
 * static constructor creates that folder on first use of the class.
 */
using System;
using System.IO;

namespace Welnovel.Services
{
    public static class LogService
    {
        private static readonly string LogFilePath;

        static LogService()
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welnovel");

            if (!Directory.Exists(dataDir))
                Directory.CreateDirectory(dataDir);

            LogFilePath = Path.Combine(dataDir, "app.log");
        }

        public static void Log(string message)
        {
            try
            {
                // LogCleanupService parses this bracketed prefix, so changing its format means old
                // entries are no longer removed.
                string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string logMessage = $"[{time}] {message}";

                File.AppendAllText(LogFilePath, logMessage + Environment.NewLine);
            }
            catch
            {
                // Never crash app due to logging
            }
        }
    }
}
