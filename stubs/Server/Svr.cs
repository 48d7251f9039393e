// Part of the tracking server stand-in: the SVR (stolen vehicle recovery) service under SVR/, and
// the certificate download under Tracking/. A device's SVR state is kept in its "Server"."Svr"
// object (status, request, photos, device test, alarm, suspension); the service's approval types,
// test items and control room are the seed's "SvrService".
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace TeltaBex.Server;

public partial class TrackingServer
{
    private const string Svr = "/SVR/";

    private enum SvrStatus { CanApply, Active, Alarm, Expired, PendingApproval, PendingPayment }

    /// <summary>Button text, description and colour of each status, as the list shows them.</summary>
    private static readonly string[][] sStatusTexts =
    {
        new[] { "Apply", "No SVR cover: apply for approval", "#5CB85C" },
        new[] { "Active", "SVR cover is active", "#337AB7" },
        new[] { "Alarm", "An SVR alarm is active", "#D9534F" },
        new[] { "Expired", "SVR cover has expired", "#777777" },
        new[] { "Pending", "Request awaiting approval", "#F0AD4E" },
        new[] { "Payment", "Approved, awaiting payment", "#777777" }
    };

    private JObject SvrService => (JObject)Store.Data["SvrService"];

    private static JObject SvrOf(JObject device) => (JObject)device["Server"]["Svr"];

    private static SvrStatus StatusOf(JObject device) => (SvrStatus)(int)SvrOf(device)["Status"];

    private static void SetStatus(JObject device, SvrStatus status) => SvrOf(device)["Status"] = (int)status;

    /// <summary>Runs the call for the session of the body's GUID; 401 without one.</summary>
    private RequestDelegate SvrCall(Func<JObject, Session, JToken> call) => async context =>
    {
        var lBody = JObject.Parse(await Body(context));
        var lSession = Store.FindByGuid((string)lBody["GUID"]);
        IResult lResult;
        lock (Store)
        {
            lResult = lSession == null ? Results.Text("Session not found", statusCode: 401)
                : call(lBody, lSession) is JToken lAnswer ? Json(lAnswer) : Results.Content("", "application/json");
        }
        await lResult.ExecuteAsync(context);
    };

    /// <summary>The session's device of that asset id that has SVR, or null.</summary>
    private JObject SvrDevice(Session session, JToken assetID)
    {
        var lDevice = VisibleDevice(session, (string)assetID);
        return lDevice != null && lDevice["Server"]["Svr"] != null ? lDevice : null;
    }

    private static JObject Viable(JObject device)
    {
        var lSvr = SvrOf(device);
        var lTexts = sStatusTexts[(int)StatusOf(device)];
        return new JObject
        {
            ["IMEI"] = device["UID"],
            ["Name"] = device["Name"],
            ["AssetID"] = device["dbID"],
            ["CurrentAlertTime"] = lSvr["Alert"]?["AlertTime"],
            ["ActiveExpires"] = lSvr["Expires"],
            ["Status"] = lSvr["Status"],
            ["StatusTxt"] = lTexts[0],
            ["StatusDesc"] = lTexts[1],
            ["StatusColor"] = lTexts[2]
        };
    }

    private static JObject RequestResult(bool ok, string message, string id = null) =>
        new JObject { ["SubmittedOK"] = ok, ["Message"] = message, ["databaseId"] = id };

    /// <summary>The request field that holds the id of a photo of that type and index.</summary>
    private static string PhotoField(JObject body) =>
        (int)body["PhotoType"] == 3 ? "InstallPhoto" + (int)body["PhotoIdx"] + "Base64Guid" : "RegPhoto" + (int)body["PhotoType"] + "Base64Guid";

    private static string PhotoKey(JObject body) => body["RequestId"] + "/" + body["PhotoType"] + "/" + body["PhotoIdx"];

    /// <summary>The device's stored request if the body names it by RequestId.</summary>
    private static JObject NamedRequest(JObject device, JObject body)
    {
        var lRequest = SvrOf(device)["Request"] as JObject;
        return lRequest != null && (string)lRequest["Id"] == (string)body["RequestId"] ? lRequest : null;
    }

    /// <summary>Metres between two positions (haversine).</summary>
    private static double Metres(double lat1, double lon1, double lat2, double lon2)
    {
        double lRad = Math.PI / 180, dLat = (lat2 - lat1) * lRad, dLon = (lon2 - lon1) * lRad;
        double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * lRad) * Math.Cos(lat2 * lRad) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    private void MapSvr(WebApplication app)
    {
        app.MapPost(Svr + "GetSVRApplicableDevices", SvrCall((body, session) =>
        {
            var lMaster = (int)Store.Account(session.AccountID)["MasterAccountID"];
            return new JArray(Store.DevicesOf(session.AccountID)
                .Where(d => d["Server"]["Svr"] != null && (int)d["Accounts_Master"] == lMaster).Select(Viable));
        }));

        app.MapPost(Svr + "GetCurrentSVR", SvrCall((body, session) => SvrDevice(session, body["AssetID"]) is JObject d ? SvrOf(d)["Request"] : null));

        // An engineer searches every device, others their own: by account name and/or IMEI.
        app.MapPost(Svr + "SVREngineeerSearch", SvrCall((body, session) =>
        {
            bool lEngineer = ((int)Store.SettingsOf(session)["AccountCustomSettings"] & 0x40000000) != 0;
            string lAccount = (string)body["string1"], lImei = (string)body["string2"];
            return (lEngineer ? Store.Devices : Store.DevicesOf(session.AccountID))
                .Where(d => string.IsNullOrEmpty(lImei) || (string)d["UID"] == lImei)
                .Where(d => string.IsNullOrEmpty(lAccount) || d["Server"]["AccountIDs"].Values<int>()
                    .Any(a => string.Equals((string)Store.Account(a)?["AccountName"], lAccount, StringComparison.OrdinalIgnoreCase)))
                .Select(d => d["Server"]["Svr"]?["Request"]).FirstOrDefault(r => r != null);
        }));

        app.MapPost(Svr + "GetSVRTypes", SvrCall((body, session) => SvrDevice(session, body["dbId"]) != null ? SvrService["Types"] : new JArray()));

        // Saved page by page; ReadyForApproval sends it for approval and the device waits on it.
        app.MapPost(Svr + "SubmitSVRRequest", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["AssetID"]);
            var lStored = lDevice == null ? null : SvrOf(lDevice)["Request"] as JObject;
            string lId = (string)body["Id"];
            if (lDevice == null || StatusOf(lDevice) != SvrStatus.CanApply || (string)lStored?["Id"] != (string.IsNullOrEmpty(lId) ? null : lId))
            {
                return RequestResult(false, "This request cannot be changed");
            }
            bool lReady = (bool?)body["ReadyForApproval"] == true;
            if (lReady && string.IsNullOrEmpty((string)body["SignatureSubmit"]?["Base64"]))
            {
                return RequestResult(false, "A signature is required");
            }
            body.Remove("GUID");
            body["Id"] = lId = lStored == null ? Guid.NewGuid().ToString() : lId;
            body["Pending"] = lReady;
            SvrOf(lDevice)["Request"] = body;
            if (lReady)
            {
                SetStatus(lDevice, SvrStatus.PendingApproval);
            }
            return RequestResult(true, "", lId);
        }));

        app.MapPost(Svr + "SVRUploadImage", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["AssetID"]);
            var lRequest = lDevice == null ? null : NamedRequest(lDevice, body);
            if (lRequest == null || string.IsNullOrEmpty((string)body["Base64"]))
            {
                return RequestResult(false, "Request not found");
            }
            var lPhotos = (JObject)(SvrOf(lDevice)["Photos"] ??= new JObject());
            lPhotos[PhotoKey(body)] = body["Base64"];
            lRequest[PhotoField(body)] = Guid.NewGuid().ToString();
            return RequestResult(true, (string)lRequest[PhotoField(body)]);
        }));

        app.MapPost(Svr + "SVRClearImage", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["AssetID"]);
            var lRequest = lDevice == null ? null : NamedRequest(lDevice, body);
            if (lRequest == null)
            {
                return RequestResult(false, "Request not found");
            }
            ((JObject)SvrOf(lDevice)["Photos"])?.Remove(PhotoKey(body));
            lRequest[PhotoField(body)] = "";
            return RequestResult(true, "");
        }));

        app.MapPost(Svr + "GetSVRImage", async context =>
        {
            var lBody = JObject.Parse(await Body(context));
            var lSession = Store.FindByGuid((string)lBody["GUID"]);
            var lDevice = lSession == null ? null : SvrDevice(lSession, lBody["AssetID"]);
            string lPhoto = lDevice == null ? null : (string)SvrOf(lDevice)["Photos"]?[PhotoKey(lBody)];
            await Results.Bytes(lPhoto == null ? Array.Empty<byte>() : Convert.FromBase64String(lPhoto), "image/jpeg").ExecuteAsync(context);
        });

        // Only a request still waiting for approval can be cancelled; it goes with its photos.
        app.MapPost(Svr + "CancelSVRRequest", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["AssetID"]);
            var lRequest = lDevice == null ? null : NamedRequest(lDevice, body);
            if (lRequest == null || !(bool)lRequest["Pending"])
            {
                return false;
            }
            SvrOf(lDevice).Remove("Request");
            SvrOf(lDevice).Remove("Photos");
            SetStatus(lDevice, SvrStatus.CanApply);
            return true;
        }));

        // The device test: one more of the service's test items completes at each poll.
        app.MapPost(Svr + "SVRTest", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["dbId"]);
            if (lDevice == null || (!(bool)body["Create"] && SvrOf(lDevice)["Test"] == null))
            {
                return null;
            }
            var lTest = (bool)body["Create"]
                ? (JObject)(SvrOf(lDevice)["Test"] = new JObject { ["Id"] = Guid.NewGuid().ToString(), ["CreatedAt"] = DateTime.Now, ["tType"] = body["tType"], ["Polls"] = -1 })
                : (JObject)SvrOf(lDevice)["Test"];
            int lPolls = (int)lTest["Polls"] + 1;
            var lItems = (JArray)SvrService["Tests"];
            lTest["Polls"] = lPolls;
            if (lPolls >= lItems.Count && lTest["CompletedAt"] == null)
            {
                lTest["CompletedAt"] = DateTime.Now;
            }
            return new JObject
            {
                ["Id"] = lTest["Id"],
                ["CreatedAt"] = lTest["CreatedAt"],
                ["CompletedAt"] = lTest["CompletedAt"] ?? DateTime.MinValue,
                ["Completed"] = lTest["CompletedAt"] != null,
                ["SVRID"] = SvrOf(lDevice)["Request"]?["Id"],
                ["Message"] = "",
                ["tType"] = lTest["tType"],
                ["CurrentData"] = new JObject
                {
                    ["Time"] = lDevice["LastCommTime"],
                    ["InternalBattery"] = lDevice["BatteryLevel"],
                    ["Voltage"] = SvrOf(lDevice)["Voltage"] ?? 0,
                    ["IgnOn"] = lDevice["AuxDataInfo"].Any(a => (string)a["Text"] == "Ignition" && (string)a["QcText"] == "On"),
                    ["GPSOK"] = !string.IsNullOrEmpty((string)lDevice["LastGPSFix"])
                },
                ["TestList"] = new JArray(lItems.Select((t, i) => new JObject { ["tType"] = t["tType"], ["Desc"] = t["Desc"], ["Completed"] = i < lPolls }))
            };
        }));

        // The customer raises an alarm on an active device; the contact chosen is told.
        app.MapPost(Svr + "ActivateCustomAlarm", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["AssetID"]);
            int lContact = (int)body["PrimaryContact"];
            string lName = lDevice == null ? null : (string)SvrOf(lDevice)["Request"]?["Contact" + lContact + "Name"];
            if (lDevice == null || StatusOf(lDevice) != SvrStatus.Active || lContact < 1 || lContact > 3 || string.IsNullOrEmpty(lName))
            {
                return false;
            }
            var lNow = DateTime.Now;
            SvrOf(lDevice)["Alert"] = new JObject
            {
                ["AlertTime"] = lNow.ToString("yyyy-MM-dd HH:mm:ss"),
                ["reason"] = "Alarm activated by the customer, contact " + lName,
                ["reference"] = "SVR-" + lDevice["dbID"] + "-" + lNow.ToString("yyyyMMddHHmmss"),
                ["CRNAuthorityName"] = "",
                ["CRNAuthorityReference"] = "",
                ["controlRoomInfo"] = SvrService["ControlRoom"].DeepClone()
            };
            SetStatus(lDevice, SvrStatus.Alarm);
            return true;
        }));

        app.MapPost(Svr + "GetCurrentAlert", SvrCall((body, session) => SvrDevice(session, body["AssetID"]) is JObject d ? SvrOf(d)["Alert"] : null));

        app.MapPost(Svr + "SubmitAuthorityInfo", SvrCall((body, session) =>
        {
            var lAlert = SvrDevice(session, body["AssetID"]) is JObject d ? SvrOf(d)["Alert"] : null;
            if (lAlert == null)
            {
                return false;
            }
            lAlert["CRNAuthorityReference"] = body["CRN"];
            lAlert["CRNAuthorityName"] = body["Authority"];
            return true;
        }));

        // The alarm is cleared only by someone within 150 m of the vehicle.
        app.MapPost(Svr + "ManualClearAlert", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["AssetID"]);
            if (lDevice == null || SvrOf(lDevice)["Alert"] == null
                || Metres((double)body["Lat"], (double)body["Lon"], (double)lDevice["Lat"], (double)lDevice["Lon"]) > 150)
            {
                return false;
            }
            SvrOf(lDevice).Remove("Alert");
            SetStatus(lDevice, SvrStatus.Active);
            return true;
        }));

        app.MapPost(Svr + "GetSVRDelay", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["AssetID"]);
            if (lDevice == null)
            {
                return null;
            }
            var lDelay = (JObject)(SvrOf(lDevice)["Delay"] ??= new JObject { ["Hours"] = 0, ["Minutes"] = 0 });
            if (lDelay["UTCTime"] is JValue { Type: not JTokenType.Null } lUntil && DateTime.Parse((string)lUntil).ToUniversalTime() < DateTime.UtcNow)
            {
                lDelay.Remove("UTCTime");
            }
            return new JObject { ["AssetID"] = lDevice["dbID"], ["Hours"] = lDelay["Hours"], ["Minutes"] = lDelay["Minutes"], ["UTCTime"] = lDelay["UTCTime"] };
        }));

        // Alarms are suspended for the hours and minutes sent from now; none resumes them.
        app.MapPost(Svr + "SetSVRDelay", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["AssetID"]);
            var lSettings = body["DelaySettings"] as JObject;
            if (lDevice == null || lSettings == null)
            {
                return false;
            }
            int lHours = (int)lSettings["Hours"], lMinutes = (int)lSettings["Minutes"];
            var lDelay = new JObject { ["Hours"] = lHours, ["Minutes"] = lMinutes };
            if (lHours > 0 || lMinutes > 0)
            {
                lDelay["UTCTime"] = DateTime.UtcNow.AddHours(lHours).AddMinutes(lMinutes).ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            SvrOf(lDevice)["Delay"] = lDelay;
            return true;
        }));

        // An approved request has a certificate: its link is a path under the panel.
        app.MapPost(Svr + "GetSVRCertificateLink", SvrCall((body, session) =>
        {
            var lDevice = SvrDevice(session, body["AssetID"]);
            var lRequest = lDevice == null ? null : SvrOf(lDevice)["Request"];
            bool lCovered = lRequest != null && (StatusOf(lDevice) == SvrStatus.Active || StatusOf(lDevice) == SvrStatus.Alarm);
            return lCovered ? "/SVRCertificate/" + lRequest["Id"] : "";
        }));

        app.MapGet("/Tracking/SVRCertificate/{id}", (string id) =>
        {
            lock (Store)
            {
                var lDevice = Store.Devices.FirstOrDefault(d => (string)d["Server"]["Svr"]?["Request"]?["Id"] == id);
                return lDevice == null ? Results.NotFound() : Results.Bytes(Certificate(lDevice), "application/pdf");
            }
        });
    }

    /// <summary>The certificate of the device's request, built from what is stored.</summary>
    private byte[] Certificate(JObject device)
    {
        var lSvr = SvrOf(device);
        var lRequest = (JObject)lSvr["Request"];
        var lType = SvrService["Types"].FirstOrDefault(t => (int)t["RowID"] == (int?)lRequest["SVRTypeRowID"]);
        return TextPdf(new List<string>
        {
            "SVR Certificate",
            "Certificate: " + lRequest["Id"],
            "Approval: " + lType?["ReqDesc"],
            "Device: " + device["Name"] + " (IMEI " + device["UID"] + ")",
            "Vehicle: " + lRequest["VehicleReg"] + " " + lRequest["VehicleMake"] + " " + lRequest["VehicleModel"] + " " + lRequest["VehicleColor"],
            "VIN: " + lRequest["VehicleVIN"],
            "Customer: " + lRequest["CustomerInfo"]?["Name"],
            "Installed by: " + lRequest["InstallationCompletedBy"],
            "Valid until: " + lSvr["Expires"]
        });
    }
}
