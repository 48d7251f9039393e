// Part of the tracking server stand-in: the mobile API's Bluetooth calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace TeltaBex.Server;

/// <summary>
/// A device's Bluetooth for the app (its MAC, PIN and command sets, kept in the device's "Server"
/// object as "Bluetooth"), and the logs of its Bluetooth sessions ("BTLogs").
/// </summary>
public partial class TrackingServer
{
    private void MapBluetooth(WebApplication app)
    {
        app.MapPost(Mobile + "RequestBTInfo", Authorised((context, session) =>
        {
            var lDevice = VisibleDevice(session, Q(context, "AssetID"));
            if (lDevice == null)
            {
                return Results.NotFound();
            }
            var lInfo = (JObject)lDevice["Server"]["Bluetooth"]?.DeepClone() ?? new JObject { ["MAC"] = "", ["Pin"] = "" };
            lInfo["Enabled"] = lDevice["Server"]["Bluetooth"] != null;
            return Json(lInfo);
        }));

        app.MapPost(Mobile + "UploadBTLog", Authorised(async (context, session) =>
        {
            var lDevice = VisibleDevice(session, Q(context, "AssetID"));
            if (lDevice == null || lDevice["Server"]["Bluetooth"] == null)
            {
                return Results.Text("The device has no Bluetooth", statusCode: 400);
            }
            var lServer = (JObject)lDevice["Server"];
            ((JArray)(lServer["BTLogs"] ??= new JArray())).Add(JObject.Parse(await Body(context)));
            return Json(true);
        }));
    }
}
