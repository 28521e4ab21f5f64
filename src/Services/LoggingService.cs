/*
 * Writes timestamped lines to a log file, keeps the latest ones in memory and raises LogAdded for
 * each line. Every message first has credentials masked by SanitizeMessage. Write then adds the
 * line to the memory list and the file under one lock, rotating the file once it grows past its
 * limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ScreenTranslator.Services
{
    public sealed class LoggingService
    {
        private readonly string _logDir;
        private readonly string _logFilePath;
        public string LogFilePath => _logFilePath;
        private readonly object _sync = new object();
        private const int MaxMemoryLogs = 250;
        private const long MaxLogFileBytes = 2 * 1024 * 1024; // 2 Мб
        private readonly List<string> _recentLogs = new List<string>(256);

        public event Action<string> LogAdded;

        public LoggingService(string customDirectory = null)
        {
            _logDir = string.IsNullOrWhiteSpace(customDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenTranslator", "logs")
                : customDirectory;

            try
            {
                // If the directory cannot be created, later file writes fail silently, while the
                // in-memory log keeps working.
                Directory.CreateDirectory(_logDir);
            }
            catch
            {
            }

            _logFilePath = Path.Combine(_logDir, "app.log");
        }

        /// <summary>
        /// Keeps the scheme word: "Bearer abc.def" becomes "Bearer [REDACTED]".
        /// </summary>
        private static readonly Regex BearerRegex = new Regex(@"(Bearer|DeepL-Auth-Key)\s+[A-Za-z0-9\-_\.:]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Keeps the name and separator but drops the spaces around them: "api_key = XYZ&amp;x=1"
        /// becomes "api_key=[REDACTED]&amp;x=1".
        /// </summary>
        private static readonly Regex KeyParamRegex = new Regex(@"(api[_-]?key|apikey|key|token|secret|password)\s*([=:])\s*([^\s&""',;]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex SkTokenRegex = new Regex(@"\bsk-[A-Za-z0-9\-_]{6,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string SanitizeMessage(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            string result = BearerRegex.Replace(input, "$1 [REDACTED]");
            result = KeyParamRegex.Replace(result, "$1$2[REDACTED]");
            result = SkTokenRegex.Replace(result, "sk-[REDACTED]");
            return result;
        }

        public void Info(string component, string message)
        {
            Write("INFO", component, message);
        }

        public void Warn(string component, string message)
        {
            Write("WARN", component, message);
        }

        public void Error(string component, string message, Exception ex = null)
        {
            // Only the exception's type and message are recorded, not its stack trace.
            string msg = ex != null ? message + " | " + ex.GetType().Name + ": " + ex.Message : message;
            Write("ERROR", component, msg);
        }

        public IReadOnlyList<string> GetRecentLogs()
        {
            lock (_sync)
            {
                // Returns a copy, so callers can enumerate it while other threads keep logging.
                return _recentLogs.ToArray();
            }
        }

        private void Write(string level, string component, string message)
        {
            string sanitized = SanitizeMessage(message);
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}", DateTime.Now, level, component, sanitized);

            lock (_sync)
            {
                // At 250 lines the oldest line is removed before the new one is added, so the
                // count stays at 250.
                if (_recentLogs.Count >= MaxMemoryLogs)
                {
                    _recentLogs.RemoveAt(0);
                }
                _recentLogs.Add(line);
                try
                {
                    // Ротация: если лог больше 2 Мб, переименовываем в app.log.old
                    if (File.Exists(_logFilePath))
                    {
                        var fileInfo = new FileInfo(_logFilePath);
                        // The size is checked before each append, so the file can exceed 2 MB by
                        // one line; only one older file is kept.
                        if (fileInfo.Length > MaxLogFileBytes)
                        {
                            string oldPath = _logFilePath + ".old";
                            // File.Move throws when the target exists, so the previous .old file
                            // is deleted first.
                            if (File.Exists(oldPath))
                            {
                                File.Delete(oldPath);
                            }
                            File.Move(_logFilePath, oldPath);
                        }
                    }
                    File.AppendAllText(_logFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                }
            }

            try
            {
                // Raised outside the lock so that a slow subscriber does not hold up other
                // writers, and a failing subscriber cannot make Write throw.
                LogAdded?.Invoke(line);
            }
            catch
            {
            }
        }
    }
}
