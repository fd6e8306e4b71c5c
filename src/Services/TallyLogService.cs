/*
 * Appends timestamped entries to a log file under the local application data folder, and trims
 * that file by age. Write and PurgeOlderThan share one static lock, so within the process a
 * purge's delete-and-rename never interleaves with an append. Both swallow errors: Write silently,
 * PurgeOlderThan by returning false. The header Write produces is the shape TryReadStamp parses,
 * so changing one means changing the other.
 */
using System;
using System.IO;
using System.Text;

namespace Welnovel.Services
{
    /// <summary>
    /// Log of Tally exchanges and errors, written to %LocalAppData%\Welnovel\Logs.txt.
    /// All failures are swallowed: logging must never abort a Tally operation.
    /// </summary>
    internal class TallyLogService
    {
        private static readonly object _lock = new object();
        private static readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Welnovel", "Logs.txt");

        public static void Write(string kind, string body)
        {
            try
            {
                // The header is "[" plus a 23-character stamp plus "] " and the kind; a null body
                // is written as "<empty>". The stamp is invariant, as TryReadStamp parses it.
                string entry = $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)}] {kind}{Environment.NewLine}" + (body ?? "<empty>") + Environment.NewLine;
                lock (_lock)
                {
                    // The folder is created on every call, which does nothing when it already
                    // exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    File.AppendAllText(_path, entry, Encoding.UTF8);
                }
            }
            catch { /* logging must never abort a Tally operation */ }
        }

        /// <summary>
        /// Drops every entry older than <paramref name="age"/>. Entry headers carry the
        /// timestamp - "[yyyy-MM-dd HH:mm:ss.fff] KIND" - and the lines that follow a
        /// header are kept or dropped with it. The file is read line by line so it is
        /// never loaded whole.
        /// </summary>
        public static bool PurgeOlderThan(TimeSpan age)
        {
            string temp = _path + ".tmp";
            try
            {
                lock (_lock)
                {
                    if (!File.Exists(_path)) return true;

                    DateTime cutoff = DateTime.Now - age;
                    // keep starts false, so lines before the first parseable header are dropped.
                    // After that, each header sets keep, and unstamped lines such as multi-line
                    // bodies follow the verdict of the header above them.
                    bool keep = false;

                    using (FileStream src = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader reader = new StreamReader(src, Encoding.UTF8))
                    using (FileStream dst = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (StreamWriter writer = new StreamWriter(dst, new UTF8Encoding(false)))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // The cutoff uses DateTime.Now, the same local clock that stamps
                            // entries in Write.
                            if (TryReadStamp(line, out DateTime stamp)) keep = stamp >= cutoff;
                            if (keep) writer.WriteLine(line);
                        }
                    }

                    // File.Move has no overwrite until .NET 5.
                    File.Delete(_path);
                    File.Move(temp, _path);
                }
                return true;
            }
            catch
            {
                // On any failure the temporary copy is removed and false is returned.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                return false;
            }
        }

        private static bool TryReadStamp(string line, out DateTime stamp)
        {
            stamp = default(DateTime);
            // The '[' at index 0 and ']' at index 24 frame exactly the 23 characters of
            // "yyyy-MM-dd HH:mm:ss.fff"; any other shape counts as a body line.
            if (line == null || line.Length < 25 || line[0] != '[' || line[24] != ']') return false;
            return DateTime.TryParseExact(line.Substring(1, 23), "yyyy-MM-dd HH:mm:ss.fff",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out stamp);
        }
    }
}
