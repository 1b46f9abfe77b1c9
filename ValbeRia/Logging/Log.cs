using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace ValbeRia.Logging
{
    /// <summary>
    /// Writes log entries to the log file in the program's data folder.
    /// </summary>
    public static class Log
    {
        private static readonly object _Lock = new object();

        /// <summary>
        /// Full path of the log file (LocalApplicationData\GALRAVIO\data4doc\log\log.txt).
        /// </summary>
        public static string LogFileFileName { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRAVIO", "data4doc", "log", "log.txt");

        /// <summary>
        /// Time of the first entry written since the program started.
        /// </summary>
        public static DateTime? FirstEntryTimeStamp { get; private set; }

        /// <summary>
        /// Whether Log.Method writes the exceptions its action throws.
        /// </summary>
        public static bool LogMethodExceptions { get; set; } = true;

        /// <summary>
        /// Whether FHIR messages are logged.
        /// </summary>
        public static bool LogFhir { get; set; }

        /// <summary>
        /// Whether easyTI messages are logged.
        /// </summary>
        public static bool LogEasyTI { get; set; }

        /// <summary>
        /// Whether easyTI card messages are logged.
        /// </summary>
        public static bool LogEasyTICards { get; set; }

        public static void Write(LogEntrySeverity severity, LogEntrySource source, string message)
        {
            Write(severity, source, LogEntryType.General, message);
        }

        public static void Write(LogEntrySeverity severity, LogEntrySource source, LogEntryType type, string message)
        {
            DateTime now = DateTime.Now;
            string line = $"{now:yyyy-MM-dd HH:mm:ss.fff}\t{severity}\t{source}\t{type}\t{message}{Environment.NewLine}";
            lock (_Lock)
            {
                FirstEntryTimeStamp ??= now;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFileFileName));
                    // Shared so that the log can be read (or opened in an editor) while entries are added.
                    using FileStream stream = new FileStream(LogFileFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    byte[] bytes = Encoding.UTF8.GetBytes(line);
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex)
                {
                    // Logging must never break the caller.
                    Debug.WriteLine("Log write failed: " + ex.Message + Environment.NewLine + line);
                }
            }
        }

        /// <summary>
        /// Writes the exception with its inner exceptions and stack traces.
        /// </summary>
        public static void Exception(LogEntrySeverity severity, LogEntrySource source, Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            StringBuilder text = new StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (e != exception)
                {
                    text.AppendLine().Append("Inner exception: ");
                }
                text.Append(e.GetType().FullName).Append(": ").Append(e.Message);
                if (e.StackTrace != null)
                {
                    text.AppendLine().Append(e.StackTrace);
                }
            }
            Write(severity, source, LogEntryType.Exception, text.ToString());
        }

        /// <summary>
        /// Runs the action of a method; an exception it throws is logged (while LogMethodExceptions) and rethrown.
        /// </summary>
        public static void Method(LogEntrySource source, Action action, [CallerMemberName] string method = null, [CallerFilePath] string file = null)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (LogMethodExceptions)
                {
                    Write(LogEntrySeverity.Error, source, LogEntryType.Exception, $"Exception in {Path.GetFileNameWithoutExtension(file)}.{method}");
                    Exception(LogEntrySeverity.Error, source, ex);
                }
                throw;
            }
        }

        public static void Method(Action action, [CallerMemberName] string method = null, [CallerFilePath] string file = null)
        {
            Method(LogEntrySource.Default, action, method, file);
        }
    }
}
