/*
 * Holds a report call's outcome: a success flag, a message, the type, the Report string and its
 * ReportGUID.
 */
using System;

namespace TeltaBex
{
    public class ReportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int Type { get; set; }
        public string Report { get; set; }
        public string ReportGUID { get; set; }
    }
}
