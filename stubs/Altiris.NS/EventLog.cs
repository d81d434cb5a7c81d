// Stand-in for the Symantec Management Platform's log (the host program, not served): each entry is a line on standard error.
using System;
using System.Linq;
using Altiris.NS.ResourceManagement;

namespace Altiris.NS.Logging
{
    public static class EventLog
    {
        public static void ReportException(string message, Exception e)
        {
            Write("Exception", message + ": " + e);
        }

        public static void ReportInfo(string message)
        {
            Write("Info", message);
        }

        public static void ReportError(string message)
        {
            Write("Error", message);
        }

        public static void InsertEvent(Guid eventClassGuid, DataClassRow row)
        {
            Write("Event " + eventClassGuid, string.Join("; ", row.Columns.Select(c => c.Name + "=" + c.Value)));
        }

        private static void Write(string severity, string message)
        {
            Console.Error.WriteLine("{0:u} [{1}] {2}", DateTime.Now, severity, message);
        }
    }
}
