/*
 * History comes only from the positions stored in the device's Server.History. They are picked by
 * the date text that prefixes their DateTime and sorted as text. Mileage sums what Metres gives
 * between consecutive rows, and stored km/h are turned into mph. GetHistoryV2 pairs each start
 * with the next stop; a later start replaces an unclosed one. The day's mileage is the sum of
 * those journeys, while its speeds cover every row.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace TeltaBex.Server;

/// <summary>A device's history for a day, from its stored positions.</summary>
public partial class TrackingServer
{
    private const double MilesPerKm = 0.621371192;
    private const int StartMessage = 5, StopMessage = 6;

    /// <summary>The stored positions of the device for the day asked, oldest first; null when the device is not the session's.</summary>
    private List<JObject> DayRows(HttpContext context, Session session)
    {
        var lDevice = VisibleDevice(session, Q(context, "DevicedbId"));
        return lDevice?["Server"]["History"]?.Cast<JObject>()
            .Where(r => ((string)r["DateTime"]).StartsWith(Q(context, "Date") + " "))
            .OrderBy(r => (string)r["DateTime"]).ToList() ?? (lDevice == null ? null : new List<JObject>());
    }

    /// <summary>Miles driven along the rows, speeds in mph.</summary>
    private static JObject Totals(List<JObject> rows)
    {
        double lMiles = 0;
        for (int i = 1; i < rows.Count; i++)
        {
            lMiles += Metres((double)rows[i - 1]["Lat"], (double)rows[i - 1]["Lon"], (double)rows[i]["Lat"], (double)rows[i]["Lon"]) / 1000 * MilesPerKm;
        }
        var lMoving = rows.Select(r => (double)r["SpeedKPH"] * MilesPerKm).Where(s => s > 0).ToList();
        return new JObject
        {
            ["Mileage"] = Math.Round(lMiles, 2),
            ["AvgSpeed"] = lMoving.Count > 0 ? Math.Round(lMoving.Average(), 1) : 0,
            ["MaxSpeed"] = lMoving.Count > 0 ? Math.Round(lMoving.Max(), 1) : 0
        };
    }

    private void MapHistory(WebApplication app)
    {
        app.MapGet(Mobile + "GetHistory", Authorised((context, session) =>
        {
            var lRows = DayRows(context, session);
            return lRows == null ? Results.NotFound() : Json(new JArray(lRows.Select(r => new JObject
            {
                ["Lat"] = r["Lat"],
                ["Lon"] = r["Lon"],
                ["msgtype"] = r["msgtype"],
                ["dt"] = r["DateTime"],
                ["PositionAt"] = r["DateTime"],
                ["SpeedStr"] = Math.Round((double)r["SpeedKPH"] * MilesPerKm) + "mph",
                ["Location"] = r["Location"]
            })));
        }));

        // The day's rows, with a journey from each start to the stop that follows it.
        app.MapGet(Mobile + "GetHistoryV2", Authorised((context, session) =>
        {
            var lRows = DayRows(context, session);
            if (lRows == null || lRows.Count == 0)
            {
                return lRows == null ? Results.NotFound() : Json(new JArray());
            }
            var lJourneys = new JArray();
            int lStart = -1;
            for (int i = 0; i < lRows.Count; i++)
            {
                if ((int)lRows[i]["msgtype"] == StartMessage)
                {
                    lStart = i;
                }
                else if ((int)lRows[i]["msgtype"] == StopMessage && lStart >= 0)
                {
                    var lJourney = Totals(lRows.GetRange(lStart, i - lStart + 1));
                    lJourney["JourneyStartInt"] = lStart;
                    lJourney["JourneyEndInt"] = i;
                    lJourneys.Add(lJourney);
                    lStart = -1;
                }
            }
            var lDay = Totals(lRows);
            lDay["Mileage"] = lJourneys.Sum(j => (double)j["Mileage"]);
            lDay["JourneyOverview"] = lJourneys;
            lDay["RawDataDay"] = new JArray(lRows);
            return Json(new JArray(lDay));
        }));
    }
}
