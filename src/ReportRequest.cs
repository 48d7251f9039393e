/*
 * Describes one report request, with the report ID, date range, filters, groups, output format,
 * asset and email recipient.
 */
namespace TeltaBex
{
    public class ReportRequest
    {
        public ReportRequest()
        {
            // A new request starts with Parameters created, FilterFences "0,", an empty Email and
            // GroupsSelect, and Format "pdf". The dates and GUID stay null until they are set.
            Parameters = new ReportParams();
            Email = "";
            Parameters.FilterFences = "0,";
            GroupsSelect = "";
            Format = "pdf";
        }
        public int Report { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }        
        public ReportParams Parameters { get; set; }
        public int InputParamaters { get; set; }
        public bool isDriver { get; set; }
        public string GroupsSelect { get; set; }
        public string Format { get; set; }
        public string GUID { get; set; }
        public int AssetID { get; set; }
        public string Email { get; set; }

    }
}
