using System;
using System.IO;
using System.Text;

namespace EvneRia.Services
{
    /// <summary>
    /// Persistent diagnostics logger. Every log line is appended to a per-day file in
    /// LocalAppData, so if SolidWorks crashes the log survives and can be sent to support.
    /// One file per calendar day keeps files small — anything older than RetentionDays is
    /// deleted on first write of the session.
    ///
    /// Failed API request payloads are also saved here, each in its own file.
    /// </summary>
    public static class LoggerService
    {
        private const int RetentionDays = 14;
        private static readonly object SyncRoot = new object();
        private static bool _logsPruned = false;
        private static bool _payloadsPruned = false;

        /// <summary>Root log directory: %LOCALAPPDATA%\SkyCiv\SolidWorksPlugin\Logs</summary>
        public static string LogDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SkyCiv", "SolidWorksPlugin", "Logs");

        /// <summary>Failed API request payloads: ...\Logs\Requests</summary>
        public static string RequestsDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SkyCiv", "SolidWorksPlugin", "Logs", "Requests");

        /// <summary>
        /// The date is read on every write, so logging past midnight starts a new file.
        /// </summary>
        private static string CurrentLogFile =>
            Path.Combine(LogDirectory, $"log-{DateTime.Now:yyyy-MM-dd}.txt");

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message, Exception ex = null)
        {
            var sb = new StringBuilder(message);
            if (ex != null)
            {
                sb.AppendLine();
                sb.Append(ExceptionUtil.GetFullDetails(ex));
            }
            Write("ERROR", sb.ToString());
        }

        /// <summary>
        /// Saves a failed request payload to its own file so it can be inspected or replayed
        /// later. Swallows its own errors — this must never mask the original failure.
        /// </summary>
        public static string SavePayload(string fileName, string content)
        {
            try
            {
                lock (SyncRoot)
                {
                    Directory.CreateDirectory(RequestsDirectory);
                    PruneOldPayloadsIfNeeded();
                    string path = Path.Combine(RequestsDirectory, fileName);
                    File.WriteAllText(path, content ?? string.Empty);
                    return path;
                }
            }
            catch (Exception ex)
            {
                // This runs after the lock is released. Write takes the lock itself and swallows
                // its own failures, so the null return is still reached.
                Write("WARN", $"Failed to save payload '{fileName}': {ex.Message}");
                return null;
            }
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (SyncRoot)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // Pruning runs inside the lock, so concurrent writers cannot race on deleting
                    // files.
                    PruneOldLogsIfNeeded();

                    string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}";
                    File.AppendAllText(CurrentLogFile, line);
                }
            }
            catch
            {
                // Never let logging break the add-in
            }
        }

        private static void PruneOldLogsIfNeeded()
        {
            if (_logsPruned) return;
            // The flag is set before pruning, so if listing the directory throws, pruning is not
            // retried this session.
            _logsPruned = true;
            // The pattern matches only the names CurrentLogFile produces, so other files in the
            // folder are never pruned.
            PruneOldFiles(LogDirectory, "log-*.txt");
        }

        private static void PruneOldPayloadsIfNeeded()
        {
            if (_payloadsPruned) return;
            _payloadsPruned = true;
            // Only *.json files are pruned, so payloads saved under another extension accumulate.
            PruneOldFiles(RequestsDirectory, "*.json");
        }

        private static void PruneOldFiles(string directory, string searchPattern)
        {
            // The cutoff is midnight today minus 14 days. A file last written 15 days ago is
            // deleted, and one written 13 days ago is kept.
            DateTime cutoff = DateTime.Now.Date.AddDays(-RetentionDays);
            foreach (string file in Directory.GetFiles(directory, searchPattern))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Locked by another instance — skip it, try again next session
                }
            }
        }
    }
}
