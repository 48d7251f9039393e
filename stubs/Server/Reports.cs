// Stand-in for the tracking panel's reports: the report types, a report request checked and kept
// under a new GUID, and the report itself, a PDF made from the device's stored positions between
// the request's dates.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TeltaBex.Server;

public partial class TrackingServer
{
    private const string Panel = "/tracking/";

    private readonly ConcurrentDictionary<string, (Session Session, JObject Request)> mReports = new();

    private IEnumerable<JObject> ReportTypes => Store.Data["Reports"].Cast<JObject>();

    private static DateTime? ReportDate(JToken value) =>
        DateTime.TryParseExact((string)value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lDate) ? lDate : null;

    private void MapReports(WebApplication app)
    {
        app.MapGet(Panel + "GetBaseReportTypes", context =>
        {
            if (Store.FindByGuid(Q(context, "GUID")) == null)
            {
                return Results.Text("Session not found", statusCode: 401).ExecuteAsync(context);
            }
            var lTypes = new JArray(ReportTypes.Select(r => new JObject(r.Properties().Where(p => p.Name != "MsgTypes"))));
            return Json(lTypes).ExecuteAsync(context);
        });

        app.MapPost(Panel + "GetReport", async context =>
        {
            var lRequest = JObject.Parse(await Body(context));
            var lSession = Store.FindByGuid((string)lRequest["GUID"]);
            var lType = ReportTypes.FirstOrDefault(r => (int)r["ReportID"] == (int?)lRequest["Report"]);
            DateTime? lFrom = ReportDate(lRequest["StartDate"]), lTo = ReportDate(lRequest["EndDate"]);
            string lError = lSession == null ? "Session not found"
                : lType == null ? "Unknown report"
                : VisibleDevice(lSession, (string)lRequest["AssetID"]) == null ? "Unknown device"
                : lFrom == null || lTo == null || lFrom > lTo ? "The start date must be a date on or before the end date"
                : (string)lRequest["Format"] != "pdf" ? "Reports are made as pdf only" : null;

            var lResult = new JObject { ["Success"] = lError == null, ["Message"] = lError ?? "" };
            if (lError == null)
            {
                string lGuid = Guid.NewGuid().ToString();
                mReports[lGuid] = (lSession, lRequest);
                lResult["Type"] = lType["Type"];
                lResult["Report"] = lType["ReportName"];
                lResult["ReportGUID"] = lGuid;
            }
            await Json(lResult).ExecuteAsync(context);
        });

        app.MapGet(Panel + "Report", context =>
        {
            var lSession = Store.FindByGuid(Q(context, "GUID"));
            if (lSession == null || !mReports.TryGetValue(Q(context, "ReportGuid") ?? "", out var lReport) || lReport.Session != lSession)
            {
                return Results.NotFound().ExecuteAsync(context);
            }
            return Results.Bytes(ReportPdf(lReport.Request), "application/pdf").ExecuteAsync(context);
        });
    }

    /// <summary>The report as a PDF: a heading, then one line for each stored position of the
    /// device from the start of the first day to the end of the last that the report takes.</summary>
    private byte[] ReportPdf(JObject request)
    {
        var lType = ReportTypes.First(r => (int)r["ReportID"] == (int)request["Report"]);
        var lMsgTypes = lType["MsgTypes"].Values<int>().ToList();
        var lDevice = Store.Device((int)request["AssetID"]);
        DateTime lFrom = ReportDate(request["StartDate"]).Value, lTo = ReportDate(request["EndDate"]).Value.AddDays(1);
        var lRows = (lDevice["Server"]["History"] ?? new JArray())
            .Select(r => (Row: r, At: DateTime.ParseExact((string)r["DateTime"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)))
            .Where(r => r.At >= lFrom && r.At < lTo && (lMsgTypes.Count == 0 || lMsgTypes.Contains((int)r.Row["msgtype"])))
            .OrderBy(r => r.At)
            .Select(r => $"{r.At:dd/MM/yyyy HH:mm:ss}   {(int)r.Row["SpeedKPH"]} km/h   {r.Row["Location"]}");

        return TextPdf(new[] { (string)lType["ReportName"] + ": " + lDevice["Name"], "From " + request["StartDate"] + " to " + request["EndDate"] }.Concat(lRows).ToList());
    }

    /// <summary>The lines as a PDF in Helvetica, a page every 50 lines.</summary>
    internal static byte[] TextPdf(List<string> Lines)
    {
        var lBuilder = new PdfDocumentBuilder();
        var lFont = lBuilder.AddStandard14Font(Standard14Font.Helvetica);
        const int PerPage = 50;
        for (int i = 0; i < Lines.Count; i += PerPage)
        {
            var lPage = lBuilder.AddPage(PageSize.A4);
            double y = 800;
            foreach (var lLine in Lines.Skip(i).Take(PerPage))
            {
                lPage.AddText(lLine, 10, new PdfPoint(40, y), lFont);
                y -= 15;
            }
        }
        return lBuilder.Build();
    }
}
