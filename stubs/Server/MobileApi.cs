/*
 * Every call except Login and the icon route goes through Authorised. It finds the session from
 * the AccountID and SessionID query values and answers 401 when there is none. The handlers read
 * and edit Store's JSON objects in place. Login matches the account name ignoring case, and the
 * user name and password exactly, before opening a session. A phone's push settings are made on
 * first use from the account's Push defaults, and a missing serial shares the empty-string entry.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace TeltaBex.Server;

/// <summary>The mobile API: api/MobileApp/ under the app's server address.</summary>
public partial class TrackingServer
{
    private const string Mobile = "/MobileAPI/api/MobileApp/";

    internal static IResult Json(JToken value) => Results.Content(value.ToString(Newtonsoft.Json.Formatting.None), "application/json");

    internal static string Q(HttpContext context, string key) => context.Request.Query[key].FirstOrDefault();

    internal static async Task<string> Body(HttpContext context)
    {
        using var lReader = new StreamReader(context.Request.Body);
        return await lReader.ReadToEndAsync();
    }

    /// <summary>Runs the call for the session named in the query; 401 without one.</summary>
    private RequestDelegate Authorised(Func<HttpContext, Session, Task<IResult>> call) => async context =>
    {
        var lSession = Store.Find(Q(context, "AccountID"), Q(context, "SessionID"));
        var lResult = lSession == null ? Results.Text("Session not found", statusCode: 401) : await call(context, lSession);
        await lResult.ExecuteAsync(context);
    };

    private RequestDelegate Authorised(Func<HttpContext, Session, IResult> call) => Authorised((c, s) => Task.FromResult(call(c, s)));

    /// <summary>The stored settings of the phone (by serial) for the account.</summary>
    private static JObject Phone(JObject account, string serial)
    {
        var lPhones = (JObject)(account["Phones"] ??= new JObject());
        return (JObject)(lPhones[serial ?? ""] ??= new JObject { ["Value"] = account["Push"]["Value"], ["DevName"] = account["Push"]["DevName"] });
    }

    /// <summary>The device of that id if the session's account may see it.</summary>
    private JObject VisibleDevice(Session session, string dbID) =>
        int.TryParse(dbID, out int lID) ? Store.DevicesOf(session.AccountID).FirstOrDefault(d => (int)d["dbID"] == lID) : null;

    /// <summary>Keeps the phone's position the call sends, for the other users of the account.</summary>
    private static void NoteLocation(HttpContext context, Session session)
    {
        if (double.TryParse(Q(context, "Lat"), out double lLat) && double.TryParse(Q(context, "Lon"), out double lLon))
        {
            session.Lat = lLat;
            session.Lon = lLon;
        }
    }

    private void MapMobileApi(WebApplication app)
    {
        app.MapGet(Mobile + "Login", context =>
        {
            var lAccount = Store.Accounts.FirstOrDefault(a => string.Equals((string)a["AccountName"], Q(context, "AccountName"), StringComparison.OrdinalIgnoreCase));
            var lUser = lAccount?["Users"].FirstOrDefault(u => (string)u["Username"] == Q(context, "AccountUserName") && (string)u["Password"] == Q(context, "AccountPassword"));
            if (lUser == null)
            {
                return Results.Text("Invalid account, user name or password", statusCode: 401).ExecuteAsync(context);
            }
            var lSession = Store.Open((int)lAccount["AccountID"], (string)lUser["Username"]);
            var lLogin = Store.SettingsOf(lSession);
            lLogin["SecurityResult"] = new JObject
            {
                ["Username"] = lUser["Username"],
                ["AccountName"] = lAccount["AccountName"],
                ["AccountsID"] = lAccount["AccountID"],
                ["MasterAccountID"] = lAccount["MasterAccountID"],
                ["SuperAdmin"] = (bool?)lUser["SuperAdmin"] ?? false
            };
            lLogin["AccountID"] = lAccount["AccountID"];
            lLogin["MasterAccountID"] = lAccount["MasterAccountID"];
            lLogin["SessionID"] = lSession.SessionID;
            lLogin["SessionGUID"] = lSession.SessionGUID;
            return Json(lLogin).ExecuteAsync(context);
        });

        app.MapPost(Mobile + "UpdatePushToken", Authorised((context, session) =>
        {
            Phone(Store.Account(session.AccountID), Q(context, "Serial"))["PushToken"] = Q(context, "PushToken");
            return Json(true);
        }));

        app.MapGet(Mobile + "GetPushInfo", Authorised((context, session) =>
        {
            var lAccount = Store.Account(session.AccountID);
            var lPhone = Phone(lAccount, Q(context, "Serial"));
            return Json(new JObject { ["DevName"] = lPhone["DevName"], ["Value"] = lPhone["Value"], ["types"] = lAccount["Push"]["types"] });
        }));

        app.MapPost(Mobile + "SavePushSettings", Authorised((context, session) =>
        {
            if (!int.TryParse(Q(context, "Value"), out int lValue))
            {
                return Json(false);
            }
            var lPhone = Phone(Store.Account(session.AccountID), Q(context, "Serial"));
            lPhone["Value"] = lValue;
            lPhone["DevName"] = Q(context, "DevName") ?? "";
            return Json(true);
        }));

        app.MapGet(Mobile + "GetDeviceData", Authorised((context, session) =>
        {
            NoteLocation(context, session);
            bool lMiles = (int)Store.SettingsOf(session)["SpeedUnits"] == 0;
            var lDevices = new JArray(Store.DevicesOf(session.AccountID).Select(d =>
            {
                var lDevice = (JObject)d.DeepClone();
                lDevice.Remove("Server");
                lDevice.Remove("State");
                // The list's title for the device: its name, what it is doing and its speed in the user's unit.
                int lKph = (int)d["SpeedKPH"];
                lDevice["StatusText"] = d["Name"] + ": " + d["State"] + " " + (lMiles ? Math.Round(lKph * 0.621371192) + "mph" : lKph + "kph");
                return lDevice;
            }));
            return Json(new JObject
            {
                ["SMSCredits"] = Store.Account(session.AccountID)["Account"]["SMSCredits"],
                ["AccountID"] = session.AccountID,
                ["SessionID"] = session.SessionID,
                ["SessionGUID"] = session.SessionGUID,
                ["Devices"] = lDevices
            });
        }));

        app.MapPost(Mobile + "ArmDevice", Authorised(async (context, session) =>
        {
            var lDevice = VisibleDevice(session, Q(context, "DBID"));
            if (lDevice == null || !bool.TryParse(Q(context, "Arm"), out bool lArm) || !(bool)lDevice["ArmEnable"])
            {
                return Json(false);
            }
            lDevice["MotionAlarmEnabled"] = lArm;
            await Store.Changed(lDevice);
            return Json(true);
        }));

        app.MapGet("/MobileAPI/icons/{name}", (string name) =>
            Store.Data["Icons"][name] is JValue lIcon ? Results.Bytes(Convert.FromBase64String((string)lIcon), "image/png") : Results.NotFound());

        app.MapGet(Mobile + "GetFences", Authorised((context, session) => Json(Store.Account(session.AccountID)["Fences"])));

        app.MapGet(Mobile + "GetOtherUsers", Authorised((context, session) =>
        {
            NoteLocation(context, session);
            return Json(new JArray(Store.SessionsOf(session.AccountID).Where(s => s.SessionID != session.SessionID)
                .Select(s => new JObject { ["Username"] = s.Username, ["Lat"] = s.Lat, ["Lon"] = s.Lon })));
        }));
    }
}
