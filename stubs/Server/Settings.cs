using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace TeltaBex.Server;

/// <summary>The account's settings the app changes: later logins return what was stored.</summary>
public partial class TrackingServer
{
    private static readonly string[] AccountSettings = { "DistanceUnits", "SpeedUnits", "DateFormat", "Lang" };

    private void MapSettings(WebApplication app)
    {
        app.MapPost(Mobile + "UpdateAccount", Authorised(async (context, session) =>
        {
            var lSent = JObject.Parse(await Body(context));
            var lAccount = (JObject)Store.Account(session.AccountID)["Account"];
            foreach (string lKey in AccountSettings)
            {
                if (lSent[lKey] is JValue lValue)
                {
                    lAccount[lKey] = lValue.DeepClone();
                }
            }
            return Json(true);
        }));
    }
}
