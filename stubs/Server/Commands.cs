/*
 * No device is ever contacted. SendCommand checks the command id, then the command password, then
 * the SMS credits, and takes one credit for SMS. It then appends a line to the device's Responses,
 * which GetDeviceMessagingData reports as sent (status 1). Once two seconds have passed since that
 * line was stored, the status becomes delivered (1 | 2 = 3).
 */
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace TeltaBex.Server;

/// <summary>Commands for a device, sent by message, DataLink or SMS, and what the device answered.</summary>
public partial class TrackingServer
{
    private const int SmsTransport = 1;
    private static readonly TimeSpan DeliveryTime = TimeSpan.FromSeconds(2);

    private void MapCommands(WebApplication app)
    {
        // The device's commands, and a row with CommandID 0 whose level is the SMS credits left.
        app.MapGet(Mobile + "GetDeviceCommands", Authorised((context, session) =>
        {
            var lDevice = VisibleDevice(session, Q(context, "DBID"));
            if (lDevice == null)
            {
                return Json(new JArray());
            }
            var lCommands = (JArray)(lDevice["Server"]["Commands"] ?? new JArray()).DeepClone();
            lCommands.Add(new JObject { ["CommandID"] = 0, ["CommandName"] = "Credits", ["cLevel"] = Store.Account(session.AccountID)["Account"]["SMSCredits"] });
            return Json(lCommands);
        }));

        app.MapPost(Mobile + "SendCommand", Authorised((context, session) =>
        {
            var lAccount = (JObject)Store.Account(session.AccountID)["Account"];
            var lDevice = VisibleDevice(session, Q(context, "DBID"));
            var lCommand = lDevice?["Server"]["Commands"]?.FirstOrDefault(c => (string)c["CommandID"] == Q(context, "CommandID"));
            int.TryParse(Q(context, "Transport"), out int lTransport);
            int lCredits = (int?)lAccount["SMSCredits"] ?? 0;

            string lError = lCommand == null ? "Unknown command"
                : (string)lDevice["CommandPassword"] != Q(context, "CommandPassword") ? (string)lAccount["CommandPasswordIncorrectText"]
                : lTransport == SmsTransport && lCredits <= 0 ? "No SMS credits left"
                : null;
            if (lError == null)
            {
                if (lTransport == SmsTransport)
                {
                    lAccount["SMSCredits"] = --lCredits;
                }
                var lResponses = (JArray)(lDevice["Server"]["Responses"] ??= new JArray());
                lResponses.Add(new JObject
                {
                    ["Sent"] = DateTime.UtcNow,
                    ["Data"] = lCommand["CommandName"] + (lTransport == SmsTransport ? " (SMS)" : lTransport == 0 ? " (DataLink)" : "")
                });
            }
            return Json(new JObject { ["Success"] = lError == null, ["Message"] = lError ?? "", ["SMSCredits"] = lCredits });
        }));

        // Each command sent, marked delivered once the device has had time to answer.
        app.MapGet(Mobile + "GetDeviceMessagingData", Authorised((context, session) =>
        {
            var lDevice = VisibleDevice(session, Q(context, "AssetID"));
            return Json(new JArray((lDevice?["Server"]["Responses"] ?? new JArray()).Select(r => new JObject
            {
                ["DateTime"] = ((DateTime)r["Sent"]).ToString("dd/MM/yyyy HH:mm:ss"),
                ["Data"] = r["Data"],
                ["Status"] = 1 | (DateTime.UtcNow - (DateTime)r["Sent"] >= DeliveryTime ? 2 : 0)
            })));
        }));

        // Which device of the account has the tachograph of that serial fitted.
        app.MapPost(Mobile + "TachoCheck", Authorised((context, session) =>
        {
            string lSerial = Q(context, "search") ?? "";
            var lDevice = Store.DevicesOf(session.AccountID).FirstOrDefault(d => (string)d["Server"]["TachoSerial"] == lSerial.Trim());
            return Json(lDevice == null ? "Tacho " + lSerial + " is not fitted to any of your vehicles" : "Tacho " + lSerial + " is fitted to " + lDevice["Name"]);
        }));
    }
}
