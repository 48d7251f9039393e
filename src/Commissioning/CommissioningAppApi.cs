/*
 * Wraps the SVR and tracking web calls that the commissioning screens use, and shows short toasts.
 * Nearly every call follows the same path: get an HttpClient from App.Instance.Api.PrepareRequest,
 * set its BaseAddress from GetPanelUrl("SVR"), add the current login's session GUID to a request
 * object, POST it as JSON to a relative endpoint name, and parse the response body with
 * Newtonsoft. On a failed status, an empty body or an exception, methods return their default
 * (false, null, 0, an empty list or ""). Some report the error through ErrorHandler and others
 * discard it. The static isAppOpen flag decides whether MakeToast shows anything, and the
 * PhotoTaken event passes captured photos to its subscribers through SetActivePhoto.
 */
using System.Text;
using Commissioning.Models;
using TeltaBex;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using HttpClient = System.Net.Http.HttpClient;
using Location = Microsoft.Maui.Devices.Sensors.Location;

namespace Commissioning
{


    public class CommissioningAppApi
    {


        /// <summary>
        /// Shared by every caller. While false, MakeToast shows nothing but still returns true.
        /// </summary>
        public static bool isAppOpen = true;

        /// <summary>
        /// Raised only by SetActivePhoto. Subscribers receive the photo bytes and the integer photo
        /// type.
        /// </summary>
        public event PhotoTakenHandler PhotoTaken;

        public CommissioningAppApi() { }






        /// <summary>
        /// Shows a toast with a text size of 14, but only while isAppOpen is true. The result is
        /// true whether or not a toast was shown, so callers can't use it to tell whether the user
        /// saw the message.
        /// </summary>
        public static async Task<bool> MakeToast(string Text, ToastDuration duration)
        {
            if (isAppOpen == true)
            {
                var toast = CommunityToolkit.Maui.Alerts.Toast.Make(Text, duration, 14);
                await toast.Show();
            }

            return true;
        }

        /// <summary>
        /// Asks the platform for camera permission. The permission status returned by RequestAsync
        /// is discarded, so callers learn nothing about whether access was granted.
        /// </summary>
        public static async Task RequestCameraPermissionAsync()
        {
            await Permissions.RequestAsync<Permissions.Camera>();
        }

        /// <summary>
        /// Every SVR method that reports errors ends here. It passes the message, usually the full
        /// exception text plus a short suffix naming the operation, to App.MakeToast with a long
        /// duration.
        /// </summary>
        public void ErrorHandler(string error)
        {
            TeltaBex.App.MakeToast(error, ToastDuration.Long);
        }


        /// <summary>
        /// Posts AssetID, the Full flag and the device's last known position to ManualClearAlert.
        /// It returns the boolean the server sends back. It returns false on a failed status, an
        /// empty body or an exception, so false doesn't tell a refusal apart from a failure.
        /// </summary>
        public async Task<bool> ClearSVRAlert(int Asset, bool Force)
        {
            bool lResult = false;
            HttpClient lClient = App.Instance.Api.PrepareRequest();
            string lUrl = "ManualClearAlert";

            string? lContent = null;
            try
            {                
                SVRRequestObj lRequest = new SVRRequestObj();
                lRequest.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lRequest.AssetID = Asset;
                lRequest.Full = Force;
                // Awaited before CurrentLogin's location is read, so the check below sees the
                // result of this lookup and not an earlier value.
                await App.Instance.Api.GetCurrentLocationAsync();
                // With no location available, the request still goes out, carrying 0.0 for both
                // latitude and longitude.
                if (App.Instance.CurrentLocation == null)
                {
                    lRequest.Lat = 0.0d;
                    lRequest.Lon = 0.0d;
                }
                else
                {
                    lRequest.Lat = App.Instance.CurrentLocation.Latitude;
                    lRequest.Lon = App.Instance.CurrentLocation.Longitude;
                }
                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string bodyEntry = Newtonsoft.Json.JsonConvert.SerializeObject(lRequest);
                // StringContent without an encoding or media type defaults to text/plain in UTF-8.
                // Several endpoints here are posted that way, while others send application/json
                // explicitly.
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(bodyEntry));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                // lContent stays null when the status was not a success, so only a successful body
                // reaches the parser.
                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(lContent);
                }

            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while clearing SVR alert");
            }

            return lResult;
        }

        /// <summary>
        /// Sends the crime reference and authority text for the asset to SubmitAuthorityInfo. It
        /// uses the same response handling as ClearSVRAlert: the server's boolean on success, false
        /// otherwise, and a toast for exceptions.
        /// </summary>
        public async Task<bool> UpdateSVRAlert(int Asset, string CrimeRef, string Authority)
        {
            bool lResult = false;
            HttpClient lClient = App.Instance.Api.PrepareRequest();
            string lUrl = "SubmitAuthorityInfo";

            string? lContent = null;
            try
            {
                SVRRequestObj lRequest = new SVRRequestObj();
                lRequest.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lRequest.AssetID = Asset;
                lRequest.CRN = CrimeRef;
                lRequest.Authority = Authority;

                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string bodyEntry = Newtonsoft.Json.JsonConvert.SerializeObject(lRequest);
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(bodyEntry));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(lContent);
                }

            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while updating SVR alert");
            }

            return lResult;
        }

        /// <summary>
        /// Asks GetSVRCertificateLink for the asset's certificate link. The body is parsed as a
        /// JSON string, so the server must send a quoted string. Exceptions are caught without a
        /// toast, and the method returns null.
        /// </summary>
        public async Task<string?> GetSVRCertificate(int Asset)
        {
            string? lResult = null;
            HttpClient lClient = App.Instance.Api.PrepareRequest();
            string lUrl = "GetSVRCertificateLink";

            string? lContent = null;
            try
            {
                SVRRequestObj lSVR;
                lSVR = new SVRRequestObj();
                lSVR.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lSVR.AssetID = Asset;
                

                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string bodyEntry = Newtonsoft.Json.JsonConvert.SerializeObject(lSVR);
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(bodyEntry));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(lContent);
                }

            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            return lResult;
        }
        /// <summary>
        /// Downloads raw bytes from a relative path on the "Tracking" panel, for example a link
        /// returned by GetSVRCertificate. It returns null on a failed status or any exception, and
        /// no toast is shown.
        /// </summary>
        public async Task<byte[]?> GetCertificate(string Url)
        {
            byte[]? lResult = null;
            var lClient = App.Instance.Api.PrepareRequest();
            HttpResponseMessage? lResponse;            

            try
            {
                // A null path becomes "", so the Replace and StartsWith calls below can't throw.
                // The request then goes to the base address alone.
                if (string.IsNullOrEmpty(Url))
                {
                    Url = "";
                }
                // Double slashes are collapsed and one leading slash is removed, so the path joins
                // the base cleanly. For example, "//certs//a.pdf" becomes "/certs/a.pdf" and then
                // "certs/a.pdf".
                Url = Url.Replace("//", "/");
                if (Url.StartsWith("/"))
                {
                    Url = Url.Substring(1);
                }

                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("Tracking");
                // A one-minute timeout for the download. HttpClient only accepts a Timeout change
                // before its first request is sent.
                lClient.Timeout = new TimeSpan(0, 1, 0);
                lResponse = await lClient.GetAsync(lClient.BaseAddress?.ToString() + Url);
                if (lResponse.IsSuccessStatusCode)
                {
                    lResult = await lResponse.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception) { }

            return lResult;
        }

        /// <summary>
        /// Reads the asset's alarm delay (suspend) settings from GetSVRDelay. Failures give null
        /// without a toast. UpdateSVRAlarmDelay sends an object of the same type back.
        /// </summary>
        public async Task<SVRSuspend?> GetSVRAlarmDelay(int Asset)
        {
            SVRSuspend? lResult = null;
            HttpClient lClient = App.Instance.Api.PrepareRequest();
            string lUrl = "GetSVRDelay";

            string? lContent = null;
            try
            {
                SVRRequestObj lSVR;
                lSVR = new SVRRequestObj();
                lSVR.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lSVR.AssetID = Asset;

                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string bodyEntry = Newtonsoft.Json.JsonConvert.SerializeObject(lSVR);
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(bodyEntry));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<SVRSuspend>(lContent);
                }

            }
            catch (Exception)
            {
            }

            return lResult;
        }

        /// <summary>
        /// Posts the caller's request object, stamped with the session GUID, to
        /// GetSVRApplicableDevices. The caller's object is modified in place. The result is never
        /// null: failures, an empty body or a JSON "null" all end as an empty list.
        /// </summary>
        public async Task<List<SVRViableDevices>> GetSVRViableDevices(SVRRequestObj Request)
        {
            List<SVRViableDevices> lResult = new List<SVRViableDevices>();
            HttpClient lRequest = App.Instance.Api.PrepareRequest();
            string? lContent = null;
            Request.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;

            try
            {
                Request.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;

                string body = Newtonsoft.Json.JsonConvert.SerializeObject(Request);

                lRequest.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string lUrl = "GetSVRApplicableDevices";
                HttpResponseMessage response = await lRequest.PostAsync(lUrl, new StringContent(body, Encoding.UTF8, "application/json"));

                if (response.IsSuccessStatusCode)
                {
                    lContent = await response.Content.ReadAsStringAsync();
                }
                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SVRViableDevices>>(lContent);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while attempting to submit SVR request");
            }
            // DeserializeObject returns null for a body of "null", and the catch path can leave
            // the list unset for the caller. This check keeps the never-null promise.
            if (lResult == null)
            {
                lResult = new List<SVRViableDevices>();
            }
            return lResult;
        }

        /// <summary>
        /// Submits the full request model, stamped with the current session GUID, to
        /// SubmitSVRRequest. It returns the parsed result, or null on a failed status, an empty
        /// body or an exception. ReSub is not read here.
        /// </summary>
        public async Task<SVRRequestResult?> SubmitSVRRequest(SVRRequestModel Request, bool ReSub)
        {   
            SVRRequestResult? lResult = null;
            HttpClient lRequest = App.Instance.Api.PrepareRequest();
            string? lContent = null;

            try
            {
                Request.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;                

                string body = Newtonsoft.Json.JsonConvert.SerializeObject(Request);

                lRequest.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string lUrl = "SubmitSVRRequest";
                HttpResponseMessage response = await lRequest.PostAsync(lUrl, new StringContent(body, Encoding.UTF8, "application/json"));

                if (response.IsSuccessStatusCode)
                {
                    lContent = await response.Content.ReadAsStringAsync();
                }
                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<SVRRequestResult>(lContent);
                }

            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while attempting to submit Thatcham request");
            }
            return lResult;
        }

        /// <summary>
        /// Uploads one photo as Base64 inside the request object. The type and index tell the
        /// server which slot it fills. It returns the server's Message only when SubmittedOK is
        /// true, and "" in every other case, including errors.
        /// </summary>
        public async Task<string?> SubmitSVRPhoto(SVRRequestObj Request, byte[] Photo, SVRPhoto PhotoType, int AssetID, bool ReSub, int Index = 0)
        {            
            SVRRequestResult? lResult = new();
            // A new HttpClient is created here instead of calling PrepareRequest. Only the
            // BaseAddress set below is configured on it.
            HttpClient lRequest = new HttpClient();
            string? lContent = null;

            try
            {
                Request.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                Request.PhotoIdx = Index;
                Request.AssetID = AssetID;
                Request.PhotoType = (int)PhotoType;
                // A null Photo makes ToBase64String throw. The catch below reports that through
                // ErrorHandler, and the method returns "".
                Request.Base64 = Convert.ToBase64String(Photo);

                string body = Newtonsoft.Json.JsonConvert.SerializeObject(Request);

                lRequest.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string lUrl = "SVRUploadImage";
                HttpResponseMessage response = await lRequest.PostAsync(lUrl, new StringContent(body, Encoding.UTF8, "application/json"));

                // The body is read and parsed whatever the status code, so an error body that
                // still parses as SVRRequestResult is used as the result.
                lContent = await response.Content.ReadAsStringAsync();

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<SVRRequestResult>(lContent);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while attempting to submit SVR photo");
            }
            // If an exception happened before parsing, lResult is still the default-constructed
            // object from the top. The outcome then depends only on that object's default
            // SubmittedOK.
            if (lResult != null)
            {
                if (lResult.SubmittedOK == true)
                {
                    return lResult.Message;
                }
            }
            return "";
        }

        /// <summary>
        /// Clears one photo slot by posting the same identifying fields as SubmitSVRPhoto with an
        /// empty Base64 to SVRClearImage. Its return rules match the upload: Message on
        /// SubmittedOK, otherwise "".
        /// </summary>
        public async Task<string?> ClearSVRPhoto(SVRRequestObj Request, byte[] Photo, SVRPhoto PhotoType, int AssetID, int Index = 0)
        {
            SVRRequestResult? lResult = new();
            HttpClient lRequest = new HttpClient();
            string? lContent = null;

            try
            {
                Request.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                Request.PhotoIdx = Index;
                Request.AssetID = AssetID;
                Request.PhotoType = (int)PhotoType;
                Request.Base64 = "";

                string body = Newtonsoft.Json.JsonConvert.SerializeObject(Request);

                lRequest.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string lUrl = "SVRClearImage";
                HttpResponseMessage response = await lRequest.PostAsync(lUrl, new StringContent(body, Encoding.UTF8, "application/json"));
                lContent = await response.Content.ReadAsStringAsync();

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<SVRRequestResult>(lContent);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while attempting to submit SVR photo");
            }
            if (lResult != null)
            {
                if (lResult.SubmittedOK == true)
                {
                    return lResult.Message;
                }
            }
            return "";
        }

        /// <summary>
        /// Loads an SVR request and then fetches each stored photo one by one into the model's byte
        /// fields. It uses GetCurrentSVR by asset, or SVREngineeerSearch when an email or IMEI is
        /// given. It returns null on failure. A missing photo leaves its field unset and does not
        /// fail the whole load.
        /// </summary>
        public async Task<SVRRequestModel?> GetSVRRequest(int Asset, string email = "", string imei = "")
        {
            SVRRequestModel? lResult = null;
            HttpClient lRequest = App.Instance.Api.PrepareRequest();
            string? lContent = null;

            try
            {
                SVRRequestObj lSVR;
                lSVR = new SVRRequestObj();
                lSVR.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lSVR.AssetID = Asset;
                lRequest.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string lUrl;

                // A non-empty email or IMEI switches to the search endpoint, carrying the values
                // in string1 and string2. With both empty, only the asset ID is used.
                if (!(string.IsNullOrEmpty(email)) || !(string.IsNullOrEmpty(imei)))
                {
                    lUrl = "SVREngineeerSearch";
                    lSVR.string1 = email;
                    lSVR.string2 = imei;
                }
                else
                {
                    lUrl = "GetCurrentSVR";
                }

                string body = Newtonsoft.Json.JsonConvert.SerializeObject(lSVR);

                HttpResponseMessage response = await lRequest.PostAsync(lUrl, new StringContent(body, Encoding.UTF8, "application/json"));
                if (response.IsSuccessStatusCode)
                {
                    lContent = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(lContent))
                    {
                        lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<SVRRequestModel>(lContent);
                    }

                    if (lResult != null)
                    {
                        // The same lSVR object is reused for every photo fetch. Each block first
                        // sets RequestId and then the slot's PhotoType and PhotoIdx before the
                        // call.
                        lSVR.RequestId = lResult.Id;
                        if (!(string.IsNullOrEmpty(lResult.RegPhoto1Base64Guid)))
                        {
                            // Registration photos use index 0 and are told apart by type: Front
                            // for RegPhoto1 and Rear for RegPhoto2.
                            lSVR.PhotoType = (int)SVRPhoto.Front;
                            lSVR.PhotoIdx = 0;
                            lResult.RegPhoto1 = await GetSVRPhoto(lSVR);
                        }
                        if (!(string.IsNullOrEmpty(lResult.RegPhoto2Base64Guid)))
                        {
                            lSVR.PhotoType = (int)SVRPhoto.Rear;
                            lSVR.PhotoIdx = 0;
                            lResult.RegPhoto2 = await GetSVRPhoto(lSVR);
                        }
                        // Set once for all five install photos. Their indices run from 1 to 5,
                        // matching InstallPhoto1 to InstallPhoto5. Each is fetched only when its
                        // Base64Guid field is non-empty.
                        lSVR.PhotoType = (int)SVRPhoto.Install;
                        if (!(string.IsNullOrEmpty(lResult.InstallPhoto1Base64Guid)))
                        {
                            lSVR.PhotoIdx = 1;
                            lResult.InstallPhoto1 = await GetSVRPhoto(lSVR);
                        }
                        if (!(string.IsNullOrEmpty(lResult.InstallPhoto2Base64Guid)))
                        {
                            lSVR.PhotoIdx = 2;
                            lResult.InstallPhoto2 = await GetSVRPhoto(lSVR);
                        }
                        if (!(string.IsNullOrEmpty(lResult.InstallPhoto3Base64Guid)))
                        {
                            lSVR.PhotoIdx = 3;
                            lResult.InstallPhoto3 = await GetSVRPhoto(lSVR);
                        }
                        if (!(string.IsNullOrEmpty(lResult.InstallPhoto4Base64Guid)))
                        {
                            lSVR.PhotoIdx = 4;
                            lResult.InstallPhoto4 = await GetSVRPhoto(lSVR);
                        }
                        if (!(string.IsNullOrEmpty(lResult.InstallPhoto5Base64Guid)))
                        {
                            lSVR.PhotoIdx = 5;
                            lResult.InstallPhoto5 = await GetSVRPhoto(lSVR);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while attempting to get SVR request");
            }
            return lResult;
        }

        /// <summary>
        /// Posts the photo selector (request ID, type and index) to GetSVRImage and returns the
        /// image bytes. It returns null for a failed status, a non-memory stream, an empty image or
        /// an exception. Errors raised inside are caught here, so GetSVRRequest's photo loop
        /// carries on past them.
        /// </summary>
        public async Task<byte[]?> GetSVRPhoto(SVRRequestObj Request)
        {
            byte[]? lResult = null;
            HttpClient lRequest = App.Instance.Api.PrepareRequest();
            Stream? lStream = null;
            try
            {
                lRequest.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string lUrl = "GetSVRImage";
                string body;
                body = Newtonsoft.Json.JsonConvert.SerializeObject(Request);
                HttpResponseMessage response = await lRequest.PostAsync(lUrl, new StringContent(body));
                if (response.IsSuccessStatusCode)
                {
                    lStream = await response.Content.ReadAsStreamAsync();
                }
                // Bytes are taken only when the content stream is a MemoryStream. Any other stream
                // type leaves lResult null.
                if (lStream is MemoryStream)
                {
                    lResult = ((MemoryStream)lStream).ToArray();
                }

                if (lResult != null)
                {
                    // A zero-length image is turned into null, so callers only need one check for
                    // "no photo".
                    if (lResult.Length == 0)
                    {
                        lResult = null;
                    }
                }
            }
            catch(Exception ex)
            {
                ErrorHandler(ex.ToString() + " while attempting to get SVR photo");
            }

            return lResult;
        }

        /// <summary>
        /// Cancels a request using the model's AssetID and Id. The body is parsed whatever the
        /// status code, and the result is the server's boolean or false.
        /// </summary>
        public async Task<bool> CancelSVRRequest(SVRRequestModel Request)
        {
            bool lResult = false;
            HttpClient lRequest = App.Instance.Api.PrepareRequest();
            string? lContent = null;
            try
            {
                SVRRequestObj lNewReq = new SVRRequestObj();
                lNewReq.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lNewReq.AssetID = Request.AssetID;
                lNewReq.RequestId = Request.Id;

                string body = Newtonsoft.Json.JsonConvert.SerializeObject(lNewReq);

                lRequest.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string lUrl = "CancelSVRRequest";
                HttpResponseMessage response = await lRequest.PostAsync(lUrl, new StringContent(body));

                lContent = await response.Content.ReadAsStringAsync();

                if (!(string.IsNullOrEmpty(lContent)))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(lContent);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while attempting to cancel SVR photo");
            }
            
            return lResult;
        }

        /// <summary>
        /// Fetches the approval types for an asset through GetSVRTypes and always puts a "Select
        /// Approval Type" entry (ReqType None, RowID 0) at index 0. After any failure, the list
        /// holds just that placeholder.
        /// </summary>
        public async Task<List<SVRAvailableTypes>?> GetSVRApprovalTypes(int AssetID)
        {
            List<SVRAvailableTypes>? lResults = null;
            HttpClient lClient = App.Instance.Api.PrepareRequest();
            string? lContent = null;
            string? lUrl = "GetSVRTypes";
            try
            {
                SVRTestReqObj lRequest;
                lRequest = new SVRTestReqObj();
                lRequest.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                // This endpoint takes an SVRTestReqObj, with the asset ID in dbId and not in
                // AssetID.
                lRequest.dbId = AssetID;

                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string bodyEntry = Newtonsoft.Json.JsonConvert.SerializeObject(lRequest);
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(bodyEntry));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResults = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SVRAvailableTypes>>(lContent);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while getting approval types");
            }
            // Covers both the catch path and a JSON "null" body, so the Insert below always has a
            // list to work on.
            if (lResults == null)
            {
                lResults = new List<SVRAvailableTypes>();
            }
            lResults.Insert(0, new Models.SVRAvailableTypes { ReqDesc = "Select Approval Type", ReqType = SVRTypes.None, RowID = 0 });
            return lResults;
        }

        /// <summary>
        /// Posts the asset and its primary contact ID to ActivateCustomAlarm. It returns the
        /// server's boolean, or false on failure, with a toast for exceptions.
        /// </summary>
        public async Task<bool> CreateSVRAlert(int Asset, int Contact)
        {
            bool lResult = false;
            HttpClient lClient = App.Instance.Api.PrepareRequest();
            string? lContent = null;
            string? lUrl = "ActivateCustomAlarm";
            try
            {
                SVRRequestObj lRequest;
                lRequest = new SVRRequestObj();
                lRequest.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lRequest.AssetID = Asset;
                lRequest.PrimaryContact = Contact;

                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string bodyEntry = Newtonsoft.Json.JsonConvert.SerializeObject(lRequest);
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(bodyEntry));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(lContent);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while creating SVR alert");
            }
            return lResult;
        }


        /// <summary>
        /// Reads the asset's current alert from GetCurrentAlert as JSON. It returns null on a
        /// failed status, an empty body or an exception.
        /// </summary>
        public async Task<AlertPlatformGetAlertResponse?> GetSVRAlert(int Asset)
        {
            AlertPlatformGetAlertResponse? lResult = null;
            HttpClient lClient = App.Instance.Api.PrepareRequest(); 
            string? lContent = null;
            string lUrl = "GetCurrentAlert";
            try
            {
                SVRRequestObj lRequest;
                lRequest = new SVRRequestObj();
                lRequest.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lRequest.AssetID = Asset;

                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string bodyEntry = Newtonsoft.Json.JsonConvert.SerializeObject(lRequest);
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(bodyEntry, Encoding.UTF8, "application/json"));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<AlertPlatformGetAlertResponse>(lContent);
                }

            }
            catch (Exception ex)
            {
                ErrorHandler(ex.ToString() + " while getting SVR alert");
            }

            return lResult;
        }

        /// <summary>
        /// Sends changed delay settings, usually an object from GetSVRAlarmDelay, to SetSVRDelay.
        /// The AssetID is copied from the settings. It returns the server's boolean, or false, and
        /// exceptions are swallowed without a toast.
        /// </summary>
        public async Task<bool> UpdateSVRAlarmDelay(SVRSuspend Delay)
        {
            bool lResult = false;
            HttpClient lClient = App.Instance.Api.PrepareRequest();
            string lUrl = "SetSVRDelay";
            string? lContent = null;
            try
            {
                SVRRequestObj lSVR;
                lSVR = new SVRRequestObj();
                lSVR.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lSVR.AssetID = Delay.AssetID;
                lSVR.DelaySettings = Delay;

                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                string bodyEntry = Newtonsoft.Json.JsonConvert.SerializeObject(lSVR);
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(bodyEntry));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(lContent);
                }

            }
            catch (Exception)
            {
            }

            return lResult;
        }

        /// <summary>
        /// Stamps the caller's test request with the session GUID and posts it to SVRTest. It
        /// returns the parsed test result, or null. Exceptions are swallowed without a toast.
        /// </summary>
        public async Task<SVRTestObject?> RunSVRTest(SVRTestReqObj Request)
        {
            SVRTestObject? lResult = null;
            HttpClient lClient = App.Instance.Api.PrepareRequest();
            string? lContent = null;
            string? lUrl = "SVRTest";
            try
            {
                Request.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(Request)));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Commissioning.Models.SVRTestObject>(lContent);
                }

            }
            catch (Exception)
            {
            }

            return lResult;
        }

        /// <summary>
        /// Raises PhotoTaken for whatever subscribers are attached. With none attached, the photo
        /// is dropped.
        /// </summary>
        public void SetActivePhoto(byte[] Photo, int PhotoType)
        {
            if (PhotoTaken != null)
            {
                PhotoTaken(Photo, PhotoType);
            }
        }

        /// <summary>
        /// Posts the engineer search to SearchSVRInstall and returns the integer the server sends.
        /// The result stays 0 unless a response body parses as an integer, and exceptions are
        /// swallowed.
        /// </summary>
        public async Task<int> GetSVRInstall(SVREngineerSearch Install)
        {
            int lResult = 0;
            HttpClient lClient = App.Instance.Api.PrepareRequest();
            string? lUrl = "SearchSVRInstall";

            try
            {

                Install.GUID = TeltaBex.App.Instance.Api.CurrentLogin.mSessionGUID;
                lClient.BaseAddress = await App.Instance.Api.GetPanelUrl("SVR");
                // lContent first holds the serialized request and is then overwritten with the
                // response body, but only when the status is a success.
                string? lContent = Newtonsoft.Json.JsonConvert.SerializeObject(Install);
                HttpResponseMessage lResponse = await lClient.PostAsync(lUrl, new StringContent(lContent));
                if (lResponse.IsSuccessStatusCode)
                {
                    lContent = await lResponse.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lContent))
                {
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<int>(lContent);
                }

            }
            catch (Exception)
            {
            }

            return lResult;
        }

    }
}
