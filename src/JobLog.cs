/*
 * Describes one log entry: its text, the local time it was created, and a category that defaults
 * to Misc.
 */
using System;

namespace PELSARA.EncryptionTool
{
    public class JobLog
    {
        public string? LogText { get;set; }
        public DateTime JobLogDateTime { get; set; } = DateTime.Now;
        
        public enum JobLogType
        {
            Misc,
            Information,
            Error,
            Warning
        }
        public JobLogType LogType { get; set; } = JobLogType.Misc;
    }
}
