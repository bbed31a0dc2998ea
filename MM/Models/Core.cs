using System.Diagnostics;

namespace MM.Models
{
    public class Core
    {
        /// <summary>
        /// Writes an information entry to the Application event log under the site's own source
        /// </summary>
        public static void CreateEventLog(string eventInfo, int eventId)
        {
            string sSource = "SCOMMM";

            // Creating a source needs administrative rights. Once the source exists, only
            // WriteEntry runs.
            if (!EventLog.SourceExists(sSource))
                EventLog.CreateEventSource(sSource, "Application");

            EventLog.WriteEntry(sSource, eventInfo, EventLogEntryType.Information, eventId);
        }
    }
}
