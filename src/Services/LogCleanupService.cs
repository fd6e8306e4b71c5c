/*
 * Trims the log folder by age. Entries in app.log older than the cutoff are dropped by rewriting
 * the file, and daily app-*.log files last written before the cutoff are deleted. Entry ages come
 * from the bracketed timestamp that LogService.Log writes, so the two formats must stay identical.
 * Every exception is caught inside CleanOldLogs, so none reaches the caller.
 */
using System;
using System.IO;
using System.Linq;

namespace Welnovel.Services
{
    public static class LogCleanupService
    {
        /// <summary>
        /// Cleans up old log records. Parses app.log and deletes entries older than specified days.
        /// Also deletes old daily log files.
        /// </summary>
        public static void CleanOldLogs(string logDirectory = null, int daysToKeep = 2)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(logDirectory))
                {
                    // With no directory given, this is the same LocalApplicationData\Welnovel
                    // folder that LogService writes to.
                    logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welnovel");
                }

                if (!Directory.Exists(logDirectory)) return;

                // The cutoff is local time, matching LogService timestamps. With the default of 2
                // it lies 48 hours before now, not at midnight. A daysToKeep of 0 drops every
                // parsed entry older than this moment.
                DateTime cutoff = DateTime.Now.AddDays(-daysToKeep);
                string appLogFile = Path.Combine(logDirectory, "app.log");

                // Parse and clean app.log
                if (File.Exists(appLogFile))
                {
                    try {
                        string[] lines = File.ReadAllLines(appLogFile);
                        var keptLines = new System.Collections.Generic.List<string>();

                        foreach (var line in lines)
                        {
                            // Only lines longer than 24 characters that start with '[' are
                            // examined. Substring(1, 23) takes the 23 characters after the
                            // bracket.
                            if (line.Length > 24 && line.StartsWith("["))
                            {
                                // Standard format check [yyyy-MM-dd HH:mm:ss.fff]
                                string timestampStr = line.Substring(1, 23); // yyyy-MM-dd HH:mm:ss.fff
                                if (DateTime.TryParseExact(timestampStr, "yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime logTime))
                                {
                                    // A line is dropped only when its timestamp parses and is
                                    // older than the cutoff. Lines without a timestamp, such as
                                    // wrapped message text, are kept even when the entry above
                                    // them is removed.
                                    if (logTime >= cutoff)
                                    {
                                        keptLines.Add(line);
                                    }
                                }
                                else
                                {
                                    // Does not match standard timestamp format, keep it
                                    keptLines.Add(line);
                                }
                            }
                            else
                            {
                                // Keep lines that don't follow the standard timestamp format
                                keptLines.Add(line);
                            }
                        }
                        
                        File.WriteAllLines(appLogFile, keptLines);
                        // This message is appended after the rewrite, so it survives in the
                        // filtered file.
                        LogService.Log($"Log Cleanup: Filtered app.log. Kept {keptLines.Count} lines from the past {daysToKeep} days.");
                    }
                    catch (IOException) {
                        LogService.Log("Log Cleanup: app.log is locked, skipping text cleanup.");
                    }
                    catch (Exception ex) {
                        LogService.Log("Log Cleanup: Failed to filter text in app.log: " + ex.Message);
                    }
                }

                // Delete daily log files (app-*.log)
                var dailyLogs = Directory.GetFiles(logDirectory, "app-*.log", SearchOption.TopDirectoryOnly);
                int deletedCount = 0;
                foreach (var file in dailyLogs)
                {
                    // A file that raises an IOException, such as one still in use, is skipped
                    // silently. Other errors are logged, and the loop moves on to the next file.
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        // Age is judged by the file's last write time, not by any date in its
                        // name.
                        if (fileInfo.LastWriteTime < cutoff)
                        {
                            fileInfo.Delete();
                            deletedCount++;
                        }
                    }
                    catch (IOException) { }
                    catch (Exception ex) 
                    {
                        LogService.Log("Failed to delete old log file " + file + ": " + ex.Message);
                    }
                }

                if (deletedCount > 0)
                {
                    LogService.Log($"Log Cleanup: Deleted {deletedCount} old daily log file(s).");
                }
            }
            catch (Exception)
            {
                // Ignore overall cleanup failures
            }
        }
    }
}
