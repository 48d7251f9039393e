/*
 * Holds one report's ID, name, type and options; ToString returns ReportName, so lists display the
 * name.
 */
using System;

namespace TeltaBex
{
    public class ReportModel
    {
        public int ReportID { get; set; }
        public string ReportName { get; set; }
        public int Type { get; set; }
        public int ReportOptions { get; set; }

        public override string ToString()
        {
            return ReportName;
        }
    }
}
