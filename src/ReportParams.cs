/*
 * Holds report filters; ReportRequest sets FilterFences to "0," by default.
 */
namespace TeltaBex
{
    public class ReportParams
    {
        public string FilterFences { get; set;  }
    }
}
