/*
 * Sets up and writes to a Windows event log. MakeEventLog can first run InitializeEventLog, which
 * deletes other logs with similar names and registers the source, and then returns an EventLog
 * bound to LogName on the local machine. LogException formats an exception and its chain of inner
 * exceptions into one Error entry on the given log.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace EvtaRia.Shared.Launcher
{
    public class Logging
    {
        private static void InitializeEventLog(string sourceName)
        {
            // Any log whose display name starts with "cyletro" in any case, except LogName
            // itself, is deleted below.
            var logs = EventLog.GetEventLogs().Where(e =>
            {
                // Reading a log's display name can throw; such a log counts as a non-match, so one
                // unreadable log does not stop the scan.
                try
                {
                    return e.LogDisplayName != LogName && e.LogDisplayName.ToLower().StartsWith("cyletro");
                }
                catch (Exception)
                {
                    return false;
                }
            });

            foreach (var log in logs)
            {
                EventLog.Delete(log.LogDisplayName);
            }

            // The source is registered only once, which needs administrative rights; a source that
            // already exists stays on whatever log it was first registered under.
            if (!EventLog.SourceExists(sourceName))
            {
                EventLog.CreateEventSource(sourceName, LogName);
            }
        }

        public static EventLog MakeEventLog(string sourceName)
        {
            return MakeEventLog(sourceName, false);
        }

        /// <summary>
        /// Passing true for skipInitialize skips both the deletions and the source registration, so
        /// a caller that has already done that setup still gets an EventLog.
        /// </summary>
        public static EventLog MakeEventLog(string sourceName, bool skipInitialize)
        {
            if (!skipInitialize)
            {
                InitializeEventLog(sourceName);
            }

            return new EventLog(LogName, Environment.MachineName, sourceName);
        }

        public static string LogName => "Cyletro";

        public static void LogException(string executingAssembly, Exception ex, EventLog eventLog)
        {
            // Any failure while formatting or writing is swallowed, so logging an exception never
            // throws back into the caller.
            try
            {
                var sb = new StringBuilder();

                sb.AppendLine(string.Format("OCCOURED {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")));
                sb.AppendLine(string.Format("ASSEMBLY: {0}", executingAssembly));

                if (ex.GetType() != null)
                { sb.AppendLine(string.Format("TYPE: {0}", ex.GetType().ToString())); }
                if (ex.Message != null)
                { sb.AppendLine(string.Format("MESSAGE {0}", ex.Message)); }
                if (ex.StackTrace != null)
                { sb.AppendLine(string.Format("STACKTRACE: {0}", ex.StackTrace)); }

                var innerException = ex.InnerException;
                // Inner exceptions are added outermost first, each after a dashed separator, so a
                // chain with two inner exceptions produces two separated blocks below the outer
                // one.
                while (innerException != null)
                {
                    sb.AppendLine();
                    sb.AppendLine("----------------------------------------------------------------------------------------------------------");
                    sb.AppendLine();

                    if (innerException.GetType() != null)
                    {
                        sb.AppendLine(string.Format("TYPE: {0}", innerException.GetType().ToString()));
                    }
                    if (innerException.Message != null)
                    {
                        sb.AppendLine(string.Format("MESSAGE: {0}", innerException.Message));
                    }
                    if (innerException.StackTrace != null)
                    {
                        sb.AppendLine(string.Format("STACKTRACE: {0}", innerException.StackTrace));
                    }

                    innerException = innerException.InnerException;
                }

                eventLog.WriteEntry(sb.ToString(), EventLogEntryType.Error);
            }
            catch
            {
            }
        }
    }
}
