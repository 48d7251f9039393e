/*
 * Client for the app's server, covering a REST API plus a SignalR hub. It logs in, keeps the
 * session in static fields, polls device data on a timer and wraps each endpoint in a method that
 * returns a typed result. Login has to run first: it fills mLogin, and nearly every endpoint reads
 * AccountID and SessionID from it. Each request gets a fresh HttpClient from PrepareRequest, is
 * recorded by LogCall, and reports failure through ErrorHandler, which raises DebugMessage and
 * appends to the error log; ClearError raises DebugMessage with an empty string on success.
 * StartTracking drives GetDevices, which also starts the hub connection; hub messages can force
 * the next server poll or raise LogoutEvt. Queued SVR uploads live in mMsgQ and are persisted
 * through Storage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using TeltaBex;
using TeltaBex.Interfaces;
using OneSignalSDK.DotNet;
using static Microsoft.Maui.Controls.Device;
using System.Globalization;
using static TeltaBex.StorageModel;
using Microsoft.Maui.ApplicationModel;
using System.ComponentModel;
using static TeltaBex.ApiAccess;

namespace TeltaBex {

    public class ApiAccess {

        /// <summary>
        /// One pending upload held in mMsgQ. It is observable so a bound list can show the Status
        /// text change when IsSending flips.
        /// </summary>
        public class MessageQueue : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, INotifyPropertyChanged {

            private bool mIsSending = false;

            /// <summary>
            /// Because the class lists INotifyPropertyChanged itself and declares this public
            /// event, bindings that subscribe through the interface receive the notifications
            /// raised by OnPropertyChanged below.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// JSON-serialized request built by AddSubmitSVRPhoto or AddSubmitSVRToQ. When a
            /// matching entry is queued again, this string is overwritten in place rather than a
            /// second entry being added.
            /// </summary>
            public string Data { get; set; } = "";
            public MqType MessageType { get; set; }
            /// <summary>
            /// For SVRPhoto entries this holds the request's PhotoType, and MessageTypeSubIdx holds
            /// PhotoIdx. Together with AssetID and MessageType they identify one queue slot, so a
            /// new photo for the same slot replaces the earlier data. SVRSubmit entries leave both
            /// at 0.
            /// </summary>
            public int MessageTypeIdx { get; set; }
            public int MessageTypeSubIdx { get; set; }
            public bool IsSent { get; set; }
            public int AssetID { get; set; }

            /// <summary>
            /// The setter raises change notices for both IsSending and Status, because Status is
            /// computed from IsSending and has no setter of its own that could notify.
            /// </summary>
            public bool IsSending {
                get { return this.mIsSending; }
                set {
                    this.mIsSending = value;
                    OnPropertyChanged(nameof(IsSending));
                    OnPropertyChanged(nameof(Status));
                }
            }

            /// <summary>
            /// Read-only text derived from IsSending: "Uploading" while sending, otherwise
            /// "Queued". A freshly added entry starts as Queued because IsSending defaults to
            /// false.
            /// </summary>
            public string Status {
                get {
                    if(this.IsSending) {
                        return "Status: Uploading";
                    } else {
                        return "Status: Queued";
                    }
                }
            }

            /// <summary>
            /// Display label for the entry's MessageType. MqType.None and any other value fall
            /// through to "No Type".
            /// </summary>
            public string Title {
                get {
                    switch(this.MessageType) {
                        case MqType.SVRSubmit:
                            return "SVR Submit";
                        case MqType.SVRPhoto:
                            return "SVR Photo";
                        default:
                            return "No Type";
                    }
                }
            }

        };

        /// <summary>
        /// Raised by ErrorHandler with the error text and by ClearError with an empty string, so
        /// subscribers can treat an empty message as "no current error".
        /// </summary>
        public event DebugMessageHandler DebugMessage;

        /// <summary>
        /// Raised by GetOtherUsers with the freshly deserialized list after each successful fetch.
        /// </summary>
        public event OtherUsersHandler OtherUsersUpdated;
        public event StreamAvailableHandler StreamAvailable;
        /// <summary>
        /// Raised from the hub's "jsons" handler when the payload's s field is "logout" or
        /// "reload". The sender is this instance and the event args are null.
        /// </summary>
        public event EventHandler? LogoutEvt;

        /// <summary>
        /// Static, so it is shared by every ApiAccess instance. PrepareRequest copies it onto each
        /// new HttpClient; the default is 30 seconds, and ApiTimeout exposes it in seconds.
        /// </summary>
        private static TimeSpan mTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Static session for the logged-in account. It is null until Login succeeds, is set back
        /// to null at the start of each Login and by Logout, and most endpoint methods dereference
        /// it to build their query strings.
        /// </summary>
        private static AccountObj mLogin = null;
        /// <summary>
        /// Lazily built by AllDevices with an "All" entry in front. Logout clears it so the next
        /// read rebuilds it from the current Devices.
        /// </summary>
        private static ObservableCollection<CMDevice> mAllDevices = null;

        /// <summary>
        /// Last list returned by GetOtherUsers. A failed fetch does not reset it, and GetOtherUsers
        /// returns whether this field is non-null, so one earlier success keeps later calls
        /// returning true.
        /// </summary>
        private static List<AppUSerLocations> mOtherUsers = null;
        private static System.Uri? mPanelUrl;
        /// <summary>
        /// Replaced by a new, empty ImageListModel on each successful Login.
        /// </summary>
        private static ImageListModel mAuxImages = null;
        /// <summary>
        /// Time of the last successful GetDeviceData response. GetDevices reports a failure only
        /// when this is more than a minute old; because it starts at MinValue, a failure before any
        /// success is reported at once.
        /// </summary>
        private static DateTime mLastSuccess = DateTime.MinValue;
        /// <summary>
        /// Both logs are static lists. Entries with a LogType other than General replace earlier
        /// entries of the same type, so each typed category keeps only its latest entry, while
        /// General entries accumulate until cleared.
        /// </summary>
        private static List<LogModel> mErrorLog = new List<LogModel>();
        private static List<LogModel> mCallLog = new List<LogModel>();
        private static string sResourceSource = null;

        public static string BLENotSupportedMessage { get; set; } = "BLE may not be supported on some devices running Android 11 or below, please upgrade to allow activation of Phone Tagging";
        public static string LoginPageBackColor { get; set; } = "333333";

        public Commissioning.CommissioningAppApi SvrApi { get; set; } = new Commissioning.CommissioningAppApi();

        // Forever socket
        public HubConnection _hubConnection;
        /// <summary>
        /// Set by StopConnection before it stops the hub. The Closed handler reads it to tell a
        /// requested stop from a dropped connection, then resets it.
        /// </summary>
        public bool SignalRClose = false;
        /// <summary>
        /// Queue of pending SVR uploads. AddSubmitSVRPhoto and AddSubmitSVRToQ read it directly, so
        /// it must be assigned before either is called.
        /// </summary>
        public ObservableCollection<MessageQueue> mMsgQ;

        #region Public

        /// <summary>
        /// When true, the next GetDevices call goes to the server and then resets this to false. It
        /// is set by hub "update" messages, StartTracking and StopConnection, and by GetDevices
        /// itself when the hub is down or too many polls were skipped.
        /// </summary>
        public bool ShouldRunUpdates { get; set; } = true;
        /// <summary>
        /// Gates the tracking timer's work. StartTracking sets it for continuous tracking; Logout
        /// clears it, and the timer then stops itself on its next tick.
        /// </summary>
        public bool isTracking { get; set; } = true;

        /// <summary>
        /// Push identity sent as PushToken to UpdatePushToken and GetDeviceData. SetPushInfo and
        /// IdsAvailable compose it as "userId|token|appId", with missing parts left empty; it stays
        /// empty until one of them runs.
        /// </summary>
        private string mOneSignalID = "";

        /// <summary>
        /// Shape of the JSON text carried by "jsons" hub messages; the handler inspects only s.
        /// </summary>
        public class signalrobj {
            public string s { get; set; }
            public string m { get; set; }
        }

        

        /// <summary>
        /// Creates Storage and subscribes to OneSignal user changes so push identifiers stay
        /// current. If the subscription throws, the exception is caught and discarded, and
        /// construction continues without that subscription.
        /// </summary>
        public ApiAccess() {
            Storage = new StorageModel();

			try {
				OneSignal.User.Changed += User_Changed;
			} catch ( Exception e) {
                string message = e.ToString();
			}
            
        }

        /// <summary>
        /// Base request body carrying the session GUID.
        /// </summary>
        public class CMRequest {
            public string GUID { get; set; }
        }

        /// <summary>
        /// JSON body for GetDeviceSettings; that method fills only GUID and DevicedbID.
        /// </summary>
        public class CMUpdateDeviceSettingsRequest : CMRequest {
            public int DevicedbID { get; set; }
            public DeviceSettings settings { get; set; }
        }

        /// <summary>
        /// Counts consecutive GetDevices calls that skipped the server. StartTracking sets it to
        /// 9999 to force the next call through, and StopConnection resets it to 0.
        /// </summary>
        public int NotUpdated { get; set; }
        /// <summary>
        /// Set true only when the hub answers "login". Close, reconnect or a changed session ID set
        /// it false, which makes GetDevices poll the server on every call.
        /// </summary>
        public bool SignalRConnected { get; set; }

        #region SignalR
        /// <summary>
        /// Declared async void, so GetDevices starts it without waiting and device processing
        /// continues while the hub connects in the background. The connection and its handlers are
        /// built once; later calls only start it when it is Disconnected, so calling this on every
        /// server poll does nothing while the hub is connected or connecting.
        /// </summary>
        private async void InitializeSignalR() {
            if (_hubConnection == null) {
                // GetPanelUrl with no controller swaps the last path segment of ApiUrl for
                // "tracking". For an ApiUrl of X/api/, the hub endpoint becomes
                // X/tracking/SignalHub.
                var endpoint = (await GetPanelUrl()) + "SignalHub";

                _hubConnection = new HubConnectionBuilder()
                    .WithUrl(endpoint)
                    .WithAutomaticReconnect()
                    .Build();


                // The server sends "login" after OnConnected has sent the session. Only then is
                // SignalRConnected true, which lets GetDevices skip polls between hub updates.
                _hubConnection.On<string>("login", (message) => {
                    SignalRConnected = true;
                });

                // An "update" payload makes the next GetDevices call fetch from the server.
                // "logout" and "reload" both raise LogoutEvt; any other value is ignored.
                _hubConnection.On<string>("jsons", (message) => {
                    signalrobj _s = Newtonsoft.Json.JsonConvert.DeserializeObject<signalrobj>(message);
                    if (_s.s == "update") {
                        ShouldRunUpdates = true;
                    }
                    if (_s.s == "logout" || _s.s == "reload") {
                        if (LogoutEvt != null) {
                            LogoutEvt.Invoke(this, null);
                        }
                    }
                });

                // Unless StopConnection asked for the close, this retries StartAsync every 10
                // seconds with no retry limit, then re-sends the session through OnConnected once
                // a start succeeds.
                _hubConnection.Closed += async (error) => {
                    SignalRConnected = false;
                    if (SignalRClose == false) {
                        while (true) {
                            try {
                                await _hubConnection.StartAsync();
                                Console.WriteLine("Reconnected successfully after closure.");
                                await OnConnected();
                                return;
                            }
                            catch {
                                Console.WriteLine("Reconnection failed. Trying again in 10 seconds...");
                                await Task.Delay(10000);
                            }
                        }
                    } else { 
                        // A requested stop uses up the flag, so a later unexpected close
                        // reconnects again.
                        SignalRClose = false;
                    }
                };

                // Raised while the automatic reconnect configured above is retrying. Clearing the
                // flag makes GetDevices poll the server until the hub is back.
                _hubConnection.Reconnecting += (error) => {
                    SignalRConnected = false;
                    Console.WriteLine("Reconnecting...");
                    return Task.CompletedTask;
                };

                // After an automatic reconnect the server needs the session again, so login is
                // re-sent. SignalRConnected stays false here and becomes true only when the hub
                // replies "login".
                _hubConnection.Reconnected += async (connectionId) => {
                    SignalRConnected = false;
                    Console.WriteLine($"Reconnected. Connection ID: {connectionId}");
                    await OnConnected();
                };
            }

            // A failed start is only written to the console. GetDevices calls this again after its
            // next successful server poll, which retries the start.
            if (_hubConnection.State == HubConnectionState.Disconnected) {
                try {
                    
                    await _hubConnection.StartAsync();
                    Console.WriteLine("Connection started.");

                    await OnConnected();
                } catch (Exception ex) {
                    Console.WriteLine($"Error starting connection: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Sends CurrentLogin.mSessionGUID to the hub's "login" method. GetDevices sets that value
        /// in the form "SessionID|SessionGUID".
        /// </summary>
        public async Task OnConnected() {
            if (_hubConnection != null) {
                await this.SendMessage("login", CurrentLogin.mSessionGUID);
            }
        }

        /// <summary>
        /// SignalRClose is set before StopAsync so the Closed handler does not start its reconnect
        /// loop. NotUpdated and ShouldRunUpdates are reset so the next GetDevices does a full
        /// server call. If stop or dispose throws, the exception is swallowed and _hubConnection
        /// keeps its old value.
        /// </summary>
        public async Task StopConnection() {
            if(_hubConnection != null) {
                try {
                    this.SignalRClose = true;
                    this.SignalRConnected = false;
                    NotUpdated = 0;
                    ShouldRunUpdates = true;

                    if (_hubConnection != null) {
                        await _hubConnection.StopAsync();
                    }

                    if (_hubConnection != null) {
                        await _hubConnection.DisposeAsync();
                    }
                    _hubConnection = null;
                } catch (Exception ex) {
                    
                }
            }
        }

        /// <summary>
        /// Messages are dropped without notice unless the hub is Connected. _hubConnection must be
        /// non-null; OnConnected checks that before calling.
        /// </summary>
        public async Task SendMessage(string type, string message) {
            if (_hubConnection.State == HubConnectionState.Connected) {
                await _hubConnection.InvokeAsync(type, message);
            }
        }


        #endregion


        #region OneSignal
        /// <summary>
        /// Re-reads the push identifiers whenever OneSignal reports a user change.
        /// </summary>
        private void User_Changed(object sender, OneSignalSDK.DotNet.Core.User.UserStateChangedEventArgs e) {
            this.SetPushInfo();
        }

        /// <summary>
        /// Overwrites PlayerToken and PlayerUserID only with non-empty values, so earlier values
        /// survive a partial update. Null parts become empty in the composed ID: for example, ID
        /// "a", a null token and app ID "b" give "a||b". Exceptions are caught and discarded.
        /// </summary>
        private void SetPushInfo() {
            try {
                if (OneSignal.User != null) {
                    if (OneSignal.User.PushSubscription != null && !string.IsNullOrEmpty(OneSignal.User.PushSubscription.Token)) {
                        PlayerToken = OneSignal.User.PushSubscription.Token;
                    }

                    if (!string.IsNullOrEmpty(OneSignal.User.PushSubscription.Id)) {
                        PlayerUserID = OneSignal.User.PushSubscription.Id;
                    }

                    mOneSignalID = (PlayerUserID != null ? PlayerUserID : "") + "|" + (PlayerToken != null ? PlayerToken : "") + "|" + (App.OneSignalAppID != null ? App.OneSignalAppID : "");
                }
            } catch (Exception ex) {
                string er = ex.Message;
            }
        }

        /// <summary>
        /// Upsert keyed on AssetID, photo type and photo index. Queuing the same asset's PhotoType
        /// 2, PhotoIdx 0 twice leaves one entry holding the later request. The whole queue is saved
        /// to storage after every call.
        /// </summary>
        public async Task AddSubmitSVRPhoto(Commissioning.Models.SVRRequestObj Request) {
            var lResult = mMsgQ.FirstOrDefault(x => x.AssetID == Request.AssetID && x.MessageType == MqType.SVRPhoto && x.MessageTypeIdx == Request.PhotoType && x.MessageTypeSubIdx == Request.PhotoIdx);
            if(lResult != null) {
                lResult.Data = Newtonsoft.Json.JsonConvert.SerializeObject(Request);
            } else {
                mMsgQ.Add(new MessageQueue() { AssetID = Request.AssetID, Data = Newtonsoft.Json.JsonConvert.SerializeObject(Request), MessageType = MqType.SVRPhoto, MessageTypeIdx = Request.PhotoType, MessageTypeSubIdx = Request.PhotoIdx });
            }
            await App.Instance.Api.Storage.SaveMessageQToStorage();
        }

        /// <summary>
        /// Keeps at most one SVRSubmit entry per asset. Resubmitting replaces that entry's Data; a
        /// new entry starts with IsSending false, so its Status reads Queued. The queue is then
        /// saved to storage.
        /// </summary>
        public async Task AddSubmitSVRToQ(Commissioning.Models.SVRRequestModel Request) {
            var lResult = mMsgQ.FirstOrDefault(x => x.AssetID == Request.AssetID && x.MessageType == MqType.SVRSubmit);
            if(lResult != null) {
                lResult.Data = Newtonsoft.Json.JsonConvert.SerializeObject(Request);
            } else { 
                mMsgQ.Add(new MessageQueue() { AssetID = Request.AssetID, Data = Newtonsoft.Json.JsonConvert.SerializeObject(Request), MessageType = MqType.SVRSubmit });
            }

            await App.Instance.Api.Storage.SaveMessageQToStorage();
        }

        #endregion

        #endregion
        #region Properties

        /// <summary>
        /// Static backing store shared by all instances. Most methods reach it through
        /// App.Instance.Api.Cache, and remembered logins, BLE settings and push settings live
        /// there.
        /// </summary>
        private static CacheModel mCache { get; set; }
        public CacheModel Cache { 
            get { return mCache;}
            set { mCache = value; } 
        }

        public AccountObj Account {
            get {
                return mLogin;
            }
        }

        public enum MqType {
            None,
            SVRSubmit,
            SVRPhoto
        }

        /// <summary>
        /// The stored timeout is replaced only when the value differs. The new value affects
        /// clients created afterwards by PrepareRequest. GetReports, GetReportRequest and GetReport
        /// build their own HttpClient and do not use it.
        /// </summary>
        public double ApiTimeout {
            get {
                return mTimeout.TotalSeconds;
            }
            set {
                if (value != mTimeout.TotalSeconds) {
                    mTimeout = TimeSpan.FromSeconds(value);
                }
            }
        }
        public ImageListModel AuxImages {
            get {
                return mAuxImages;
            }
        }
        /// <summary>
        /// Base address for PrepareRequest, and the root from which GetPanelUrl derives panel and
        /// hub URLs.
        /// </summary>
        public string ApiUrl { get; set; }
        public List<LogModel> ErrorLog {
            get {
                return mErrorLog;
            }
        }
        public List<LogModel> CallLog {
            get {
                return mCallLog;
            }
        }

        #region PushIds

        /// <summary>
        /// Sets both identifiers unconditionally, including nulls, then composes mOneSignalID the
        /// same way SetPushInfo does.
        /// </summary>
        private void IdsAvailable(string userID, string pushToken) {
            PlayerUserID = userID;
            PlayerToken = pushToken;
            mOneSignalID = (PlayerUserID != null? PlayerUserID : "") + "|" + (PlayerToken != null? PlayerToken : "") +  "|" + (App.OneSignalAppID != null? App.OneSignalAppID : "");
        }


        #endregion

        #region properties from GPS

        public Coordinates MapPosition { get; set; }

        /// <summary>
        /// Static pass-through to sResourceSource, shared by all instances.
        /// </summary>
        public static string ResourceSource { 
            get { return ApiAccess.sResourceSource; }
            set { ApiAccess.sResourceSource = value; }
        }


        #endregion

        #region Bluetooth


        /// <summary>
        /// Set by RequestLocationPermissionAsync; mLocationAllowed below exposes the same value as
        /// an instance property.
        /// </summary>
        public static bool LocationAllowed { get; set; }

        public bool mLocationAllowed { get {return LocationAllowed; } }

        /// <summary>
        /// BlueToothAllowed and BluetoothAdvertiseAllowed are always set together by the Bluetooth
        /// and notification permission requests. InitBleBeacon reads the advertise flag to fill
        /// BLERet.Supported.
        /// </summary>
        public static bool BlueToothAllowed { get; set; } = false;

		public static bool BluetoothAdvertiseAllowed { get; set; } = false;

        /// <summary>
        /// Sent as the Serial parameter by GetDevices, GetOtherUsers, UpdatePushToken and the push
        /// settings calls.
        /// </summary>
        public static string SerialNo { get; set; } = null;

        #endregion

        #region Fences

        /// <summary>
        /// Assigned by GetFences, which writes null after a failed fetch.
        /// </summary>
        public List<Fence> Fences {
            get {
                return fences;
            }
            set {
                fences = value;
            }
        }

        /// <summary>
        /// Assigned by GetFenceAlerts, which writes null after a failed fetch.
        /// </summary>
        public List<FenceBreach> FenceAlerts { get; set; }

        #endregion

        /// <summary>
        /// Asks the server for a camera view URL for SelectedDevice. Returns null when no device is
        /// selected, the status is not successful, or anything throws, because exceptions here are
        /// swallowed.
        /// </summary>
        public async Task<string> StreamUrl()
        {
            string? lResult = null;
            HttpResponseMessage? response = null;
            HttpClient? lRequest = PrepareRequest();

            try
            {
                string os = "";
                // The OS version comes from a platform IDeviceDisplay service; if none is
                // registered, an empty OSVer is sent.
                var device = DependencyService.Get<IDeviceDisplay>();
                if (device != null)
                {
                    os = device.GetOSVersion();
                }

                // The OS code defaults to iOS, so platforms other than iOS and Android send the
                // iOS value. The GetMinStreamQuality setting also forces the iOS value.
                int OS = Convert.ToInt32(OSTypeEnum.iOS);
                if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
                {
                    OS = Convert.ToInt32(OSTypeEnum.iOS);
                }
                else if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
                {
                    OS = Convert.ToInt32(OSTypeEnum.Android);
                }

                if (App.Instance.Api.Cache.GetMinStreamQuality) { 
                    OS = Convert.ToInt32(OSTypeEnum.iOS);
                }

                if (SelectedDevice != null)
                {
                    // mLogin must be set; if it is null, the NullReferenceException is caught
                    // below and the method returns null.
                    var Url = "api/MobileApp/RequestCameraViewURL?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&AssetID=" + SelectedDevice.dbID.ToString() + "&OS=" + OS.ToString() + "&OSVer=" + os;
                    LogCall(Url, false);
                    response = await lRequest.PostAsync(Url, new StringContent(""));
                }

                if (response != null && response.IsSuccessStatusCode)
                {
                    // The response body is a JSON string literal, so it is deserialized rather
                    // than used as raw text.
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception lEx)
            {
            }

            return lResult;
        }

        #region Devices
        public ObservableCollection<CMDevice> Devices { get; set; }
        /// <summary>
        /// Built once from Devices with a placeholder "All" entry (dbID -1) first. Devices added
        /// later do not appear until mAllDevices is cleared by Logout. If Devices is null, the loop
        /// throws, the exception is swallowed, and the list holding only "All" stays cached.
        /// </summary>
        public ObservableCollection<CMDevice> AllDevices
        {
            get
            {
                try
                {
                    if (mAllDevices == null)
                    {
                        mAllDevices = new ObservableCollection<CMDevice>();
                        mAllDevices.Add(new CMDevice() { dbID = -1, Name = "All" });
                        foreach (var lDevice in this.Devices)
                        {
                            mAllDevices.Add(lDevice);
                        }
                    }
                }
                catch (Exception lEx)
                {
                }
                return mAllDevices;
            }
        }

        /// <summary>
        /// Filled by GetDeviceCommands with the entries whose CommandID is above zero; null after a
        /// failed fetch.
        /// </summary>
        public List<Commands> ActiveCommands { get; set; }

        /// <summary>
        /// Filled by GetCommandsResponse; null after a failed fetch or when no device is selected.
        /// </summary>
        public List<DeviceResponseData> ActiveCommandResponses { get; set; }

        #endregion

        #region Selected

        /// <summary>
        /// Device the detail calls act on: StreamUrl, GetDeviceCommands, GetCommandsResponse,
        /// SetAlert and the Bluetooth methods. Between server polls, GetDevices refreshes its
        /// last-communication text.
        /// </summary>
        public CMDevice SelectedDevice { get; set; }
        public BaseModel SelectedUnitSpeed { get; set; }

        public BaseModel SelectedDateFormat { get; set; }
        public BaseModel SelectedLanguage { get; set; }

        #endregion

        public StorageModel Storage { get; set; }
        #endregion
        #region Devices

        public string PlayerUserID { get; set; }
        public string PlayerToken { get; set; }

        /// <summary>
        /// Posts a JSON body holding the session GUID and device ID. It returns null on a
        /// non-success status without reporting an error. CurrentLogin is read before the try
        /// block, so calling this while logged out throws to the caller.
        /// </summary>
        public async Task<DeviceSettings> GetDeviceSettings(int Device) {
            DeviceSettings? lResult = null;

            var lRequest = PrepareRequest();

            CMUpdateDeviceSettingsRequest data = new CMUpdateDeviceSettingsRequest();
            data.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
            data.DevicedbID = Device;

            try {
                this.ClearError();
                StringContent content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data), System.Text.Encoding.UTF8, "application/json");
                string lUrl = "api/MobileApp/GetDeviceSettings";
                LogCall(lUrl, false);
                var response = await lRequest.PostAsync(lUrl, content);
                if (response.IsSuccessStatusCode) {
                    var responseString = await response.Content.ReadAsStringAsync();
                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceSettings>(responseString);
                }
            } catch (HttpRequestException lEx) {
                ErrorHandler("Failed to communicate with the server. Make sure you have an internet connection and try again");
            } catch (Exception lEx) {
                ErrorHandler(lEx.ToString() + " occurred while attempting to get device settings");
            }

            return lResult;
        }
        #endregion Devices

        /// <summary>
        /// Same static session as Account; null while logged out.
        /// </summary>
        public AccountObj CurrentLogin => mLogin;

        /// <summary>
        /// Sends the credentials as escaped query parameters and returns Success when the status is
        /// successful, Network on an HttpRequestException, and Invalid otherwise. On success it
        /// builds the session: it resets Devices, stores remembered logins, prepares BLE keys,
        /// loads push settings, registers the push token, saves storage and starts the BLE beacon,
        /// in that order.
        /// </summary>
        public async Task<LoginResult> Login(string Account, string Username, string Password, bool RememberMe = false, bool AutoLogin = false) {
            LoginResult lResult = LoginResult.Invalid;

            var lRequest = PrepareRequest();

            try {
                ClearError();

                // Clearing the session first means a failed attempt leaves the app logged out
                // rather than on the previous account.
                mLogin = null;

                string lUrl = "api/MobileApp/Login?AccountName=" + Uri.EscapeDataString(Account ?? "") + "&AccountUserName=" + Uri.EscapeDataString(Username ?? "") + "&AccountPassword=" + Uri.EscapeDataString(Password ?? "") + "&pType=" + (((int)App.ApplicationType).ToString());
                // The mask targets the escaped value followed by "&", which is present because
                // pType always follows. For a password "p w", the segment
                // "&AccountPassword=p%20w&" is logged as "&AccountPassword=***&".
                LogCall(lUrl.Replace("&AccountPassword=" + Uri.EscapeDataString(Password ?? "") + "&", "&AccountPassword=***&"), true);
          
                var response = await lRequest.GetAsync(lUrl);
                if (response != null) {
                    if (response.IsSuccessStatusCode) {
                        var responseString = await response.Content.ReadAsStringAsync();
                        mLogin = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountObj>(responseString);
                        // A new empty collection makes the next GetDevices treat every device as
                        // new.
                        this.Devices = new ObservableCollection<CMDevice>();
                        lResult = LoginResult.Success;

                        App.Instance.Api.Cache.AutoLogin = AutoLogin;


                        // With RememberMe, the credentials are copied onto the session and the
                        // cached account. The saved Logins list is keyed by account name: an
                        // existing entry has its username and password updated, and any other
                        // account is appended.
                        if (RememberMe) {
                            mLogin.AccountName = Account;
                            mLogin.Username = Username;
                            mLogin.Password = Password;
                            App.Instance.Api.Cache.Account = mLogin;

                            if(App.Instance.Api.Cache.Logins == null) {
                                App.Instance.Api.Cache.Logins = new List<LoginDetails>();
                            }
                            var lSavedLogin = App.Instance.Api.Cache.Logins.Find(x => x.AccountName == Account);

                            if(lSavedLogin == null) {
                                App.Instance.Api.Cache.Logins.Add(new LoginDetails(Account, Username, Password));
                            } else {
                                lSavedLogin.Username = Username;
                                lSavedLogin.Password = Password;
                            }
                        } else {
                            App.Instance.Api.Cache.Account = null;
                        }


                        // Only TOTP BLE entries are kept. A key starting with "*" is stored
                        // encrypted, so the marker is stripped and the rest decrypted with
                        // StringCipher; other keys are used as they are.
                        mLogin.BLE.BLEDevice.RemoveAll(x => x.isTOTP == false);
                        for (int s = 0; s < mLogin.BLE.BLEDevice.Count; s++) {
                            if (!string.IsNullOrEmpty(mLogin.BLE.BLEDevice[s].TOTPKey) && mLogin.BLE.BLEDevice[s].TOTPKey.StartsWith("*")) {
                                mLogin.BLE.BLEDevice[s].TOTPKey = new Encryption.StringCipher().Decrypt(mLogin.BLE.BLEDevice[s].TOTPKey.Substring(1), "<passphrase>");
                            }
                        }

                        // The previously chosen BLE device carries over from the cached settings
                        // before those settings are replaced with the new account's.
                        if (App.Instance.Api.Cache.LastBLESettings != null) {
                            mLogin.BLE.LastBLEDevSelected = App.Instance.Api.Cache.LastBLESettings.LastBLEDevSelected;
                        }

                        App.Instance.Api.Cache.LastBLESettings = mLogin.BLE;


                        // Cached push settings are used when present and fetched only when
                        // missing. If the fetch fails, an empty model with no types is used so
                        // that later reads of PushSettings, such as GetDevices, have an object to
                        // work with.
                        PushSettings = App.Instance.Api.Cache.Push;
                        if(PushSettings == null) {
                            if(await GetPushSettings()) { 
                                App.Instance.Api.Cache.Push = PushSettings;
                            } else {
                                PushSettings = new PushSettingsModel();
                                PushSettings.types = new List<PushModel>();
                            }
                        }

                        // Refreshes mOneSignalID so the UpdatePushToken call below sends the
                        // current identifiers.
                        SetPushInfo();

                        // The account field is shown or hidden depending on whether the username
                        // contains "@"; the result is stored in the cache.
                        if (Username.Contains("@")) {
                            App.Instance.Api.Cache.AccountVisible = false;
                        } else {
                            App.Instance.Api.Cache.AccountVisible = true;
                        }

                        // The push token registration response is not checked, so a failure here
                        // does not change the login result.
                        lUrl = "api/MobileApp/UpdatePushToken?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&Serial=" + SerialNo + "&PushToken=" + mOneSignalID;
                        LogCall(lUrl, false);
                        response = await lRequest.PostAsync(lUrl, new StringContent(""));

                        mAuxImages = new ImageListModel();

                        App.On = mLogin.OnText;
                        App.Off = mLogin.OffText;

                        // Storage is saved before InitBleBeacon, which reads the LastBLESettings
                        // cached above.
                        await this.Storage.SaveToStorage();

                        await App.Instance.Api.InitBleBeacon();
                    } else {
                        App.Instance.Api.Cache.AccountVisible = true;
                        string lError = await response.Content.ReadAsStringAsync();
                        ErrorHandler(lError);
                    }
                }
            } catch (HttpRequestException lEx) {
                lResult = LoginResult.Network;
                ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
            } catch (Exception lEx) {
                lEx.ToString();
                ErrorHandler(lEx.Message + " occurred while attempting to log in");
            }

            return lResult;
        }

        /// <summary>
        /// StopConnection is started without being awaited, so the hub may still be closing when
        /// Logout returns. Clearing isTracking makes the tracking timer stop on its next tick.
        /// Cached remembered credentials are left untouched. The method returns true unless
        /// something throws.
        /// </summary>
        public bool Logout() {
            bool lResult = false;

            this.isTracking = false;

            try {
                this.SignalRConnected = false;
                App.Instance.Api.StopConnection();
                
                mLogin = null;
                mAllDevices = null;
                this.Devices = null;
                SelectedDevice = null;

                lResult = true;
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to log out");
            }

            return lResult;
        }

        /// <summary>
        /// The device ID and the arm flag are sent in the query string with an empty body, and the
        /// response body is a JSON bool. Returns false on a non-success status or any exception.
        /// </summary>
        public async Task<bool> ArmDevice(int Device, bool Arm) {
            bool lResult = false;

            HttpClient? lRequest = PrepareRequest();

            try {
                ClearError();

                ArmRequest lArm = new ArmRequest();
                lArm.AccountID = mLogin.AccountID;
                lArm.SessionID = mLogin.SessionID;
                lArm.DBID = Device;
                lArm.Arm = Arm;

                StringContent content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(lArm), System.Text.Encoding.UTF8, "application/json");
                content = new StringContent("");

                string lUrl = "api/MobileApp/ArmDevice?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&DBID=" + Device.ToString() + "&Arm=" + Arm.ToString();
                LogCall(lUrl, false);
                HttpResponseMessage? response = await lRequest.PostAsync(lUrl, content);
                if (response != null && response.IsSuccessStatusCode) {
                    string responseString = await response.Content.ReadAsStringAsync();

                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(responseString);
                }
            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to arm");
            }

            return lResult;
        }

        /// <summary>
        /// History is cleared before the request, so the return value reflects only this call: true
        /// when the server returned a parsable list for that date, sent as yyyy-MM-dd.
        /// </summary>
        public async Task<bool> History(CMDevice Device, DateTime HistoryDate) {
            HttpClient? lRequest = PrepareRequest();

            try {
                ClearError();

                Device.History = null;

                string lUrl = "api/MobileApp/GetHistory?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&DevicedbId=" + Device.dbID.ToString() + "&Date=" + HistoryDate.ToString("yyyy-MM-dd");
                LogCall(lUrl);
                HttpResponseMessage? response = await lRequest.GetAsync(lUrl);
                if (response != null && response.IsSuccessStatusCode) {
                    string responseString = await response.Content.ReadAsStringAsync();

                    Device.History = Newtonsoft.Json.JsonConvert.DeserializeObject<TeltaBex.Data[]>(responseString);
                }
            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to get device history");
            }

            return Device.History != null;
        }

        /// <summary>
        /// Loads each day's journeys and precomputes waypoints. When a day has journey overviews,
        /// each journey covers RawDataDay from JourneyStartInt to JourneyEndInt inclusive: start 3
        /// and end 5 add raw points 3, 4 and 5 to that journey and to the day's AllWaypoints. A day
        /// without overviews puts every raw point into AllWaypoints.
        /// </summary>
        public async Task<bool> Journeys(CMDevice Device, DateTime HistoryDate) {
            HttpClient? lRequest = PrepareRequest();

            try {
                ClearError();

                Device.Journeys = null;

                string lUrl = "api/MobileApp/GetHistoryV2?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&DevicedbId=" + Device.dbID.ToString() + "&Date=" + HistoryDate.ToString("yyyy-MM-dd");
                LogCall(lUrl);
                HttpResponseMessage? response = await lRequest.GetAsync(lUrl);
                if (response != null && response.IsSuccessStatusCode) {
                    string responseString = await response.Content.ReadAsStringAsync();

                    Device.Journeys = Newtonsoft.Json.JsonConvert.DeserializeObject<DayOverview[]>(responseString);

                    if (Device.Journeys != null) {
                        foreach (var Journey in Device.Journeys) {

                            Journey.AllWaypoints = new List<Data>();

                            if (Journey.JourneyOverview.Length > 0) {
                                
                                foreach (var lOverview in Journey.JourneyOverview) {
                                    var lRaw = Journey.RawDataDay[lOverview.JourneyStartInt];

                                    // The raw point's DateTime is cast to DateTime, so a null
                                    // value throws; the general catch below reports it, and
                                    // Journeys stays assigned.
                                    lOverview.StartTime = ((DateTime)lRaw.DateTime).ToString("HH:mm");
                                    lOverview.StartAddress = lRaw.Location;
                                    lOverview.StartImage = Data.StartSource;

                                    lRaw = Journey.RawDataDay[lOverview.JourneyEndInt];

                                    lOverview.EndTime = ((DateTime)lRaw.DateTime).ToString("HH:mm");
                                    lOverview.EndAddress = lRaw.Location;
                                    lOverview.EndImage = Data.StopSource;
                                    lOverview.Waypoints = new List<Data>();
                                    for (var i = lOverview.JourneyStartInt; i <= lOverview.JourneyEndInt; i++) {
                                        var lData = Journey.RawDataDay[i].ToWaypoint();
                                        lOverview.Waypoints.Add(lData);
                                        Journey.AllWaypoints.Add(lData);
                                    }
                                }
                            }
                            else {
                                foreach (var lRawData in Journey.RawDataDay) {
                                    var lData = lRawData.ToWaypoint();
                                    Journey.AllWaypoints.Add(lData);
                                }
                            }


                        }
                    }
                }
            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to get device history");
            }

            return Device.Journeys != null;
        }

        /// <summary>
        /// Sends the device's current position, or 0,0 when it is unknown, so the server can return
        /// the locations of other app users. Raises OtherUsersUpdated on success.
        /// </summary>
        public async Task<bool> GetOtherUsers() {
            HttpClient? lRequest = PrepareRequest();

            try {
                ClearError();
                var lLoc = App.Instance.CurrentLocation;
                double y = 0;
                double x = 0;
                if (lLoc != null) {
                    y = lLoc.Latitude;
                    x = lLoc.Longitude;
                }

                string lUrl = "api/MobileApp/GetOtherUsers?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&Serial=" + SerialNo + "&Lat=" + y.ToString() + "&Lon=" + x.ToString();
                LogCall(lUrl);
                HttpResponseMessage? response = await lRequest.GetAsync(lUrl);
                if (response != null && response.IsSuccessStatusCode) {
                    string responseString = await response.Content.ReadAsStringAsync();

                    mOtherUsers = Newtonsoft.Json.JsonConvert.DeserializeObject<List<AppUSerLocations>>(responseString);
                    
                    this.OtherUsersUpdated?.Invoke(mOtherUsers);
                }
            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to get other users");
            }

            return mOtherUsers != null;
        }

        /// <summary>
        /// Posts the settings as a JSON body with the device ID in the query string; the response
        /// body is a JSON bool.
        /// </summary>
        public async Task<bool> UpdateDevice(CMDevice Device, DeviceSettings Settings) {
            bool lResult = false;

            HttpClient? lRequest = PrepareRequest();

            try {
                ClearError();

                StringContent content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(Settings), System.Text.Encoding.UTF8, "application/json");
                string lUrl = "api/MobileApp/UpdateDevice?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&DevicedbID=" + Device.dbID.ToString();
                LogCall(lUrl, false);
                HttpResponseMessage? response = await lRequest.PostAsync(lUrl, content);
                if (response != null && response.IsSuccessStatusCode) {
                    string responseString = await response.Content.ReadAsStringAsync();

                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(responseString);
                }
            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to arm");
            }

            return lResult;
        }

        /// <summary>
        /// Errors are written into the returned CMResult's Message instead of going to
        /// ErrorHandler, so callers get a non-null result on exceptions. A credit count in the
        /// response updates the session's SMSCredits.
        /// </summary>
        public async Task<CMResult> SendCommand(CMDevice Device, int Command, int Transport) {
            HttpClient? lRequest = PrepareRequest();
            ArmRequest? lArm = null;
            CMResult lResult = new CMResult();

            try {
                ClearError();

                StringContent content = new StringContent("");

                string lUrl = "api/MobileApp/SendCommand?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&DBID=" + Device.dbID.ToString() + "&CommandPassword=" + Uri.EscapeDataString(Device.CommandPassword ?? "") + "&CommandID=" + Command.ToString() + "&Credits=true&Transport=" + Transport.ToString();
                // The masked segment ends with "&" because CommandID always follows the command
                // password.
                LogCall(lUrl.Replace("&CommandPassword=" + Uri.EscapeDataString(Device.CommandPassword ?? "") + "&", "&CommandPassword=***&"), false);
                HttpResponseMessage? response = await lRequest.PostAsync(lUrl, content);
                if (response != null && response.IsSuccessStatusCode) {
                    string responseString = await response.Content.ReadAsStringAsync();

                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<CMResult>(responseString);

                    if (lResult.SMSCredits.HasValue) {
                        mLogin.SMSCredits = lResult.SMSCredits.Value;

                    }
                }
            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    lResult.Message = mLogin.FailToComText;
                } else {
                    lResult.Message = "Failed to communicate with the server.  Make sure you have an internet connection and try again";
                }
            } catch (Exception lEx) {
                lResult.Message = lEx.Message + " occurred while attempting to send command";
            }

            return lResult;
        }

        /// <summary>
        /// Same flow as SendCommand, for a quick-command ID and without a command password.
        /// </summary>
        public async Task<CMResult> SendQuickCommand(CMDevice Device, int QCCommand, int Transport) {
            HttpClient? lRequest = PrepareRequest();
            ArmRequest? lArm = null;
            CMResult lResult = new CMResult();

            try {
                ClearError();

                StringContent content = new StringContent("");

                string lUrl = "api/MobileApp/SendQuickCommand?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&DBID=" + Device.dbID.ToString() + "&CommandID=" + QCCommand.ToString() + "&Credits=true&Transport=" + Transport.ToString();
                LogCall(lUrl, false);
                HttpResponseMessage? response = await lRequest.PostAsync(lUrl, content);
                if (response != null && response.IsSuccessStatusCode) {
                    string responseString = await response.Content.ReadAsStringAsync();

                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<CMResult>(responseString);

                    if (lResult.SMSCredits.HasValue) {
                        mLogin.SMSCredits = lResult.SMSCredits.Value;
                    }
                }
            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    lResult.Message = mLogin.FailToComText;
                } else {
                    lResult.Message = "Failed to communicate with the server.  Make sure you have an internet connection and try again";
                }
            } catch (Exception lEx) {
                lResult.Message = lEx.Message + " occurred while attempting to send command";
            }

            return lResult;
        }

        /// <summary>
        /// Posts the whole session object as JSON, including any credentials that RememberMe copied
        /// onto it; the response body is a JSON bool.
        /// </summary>
        public async Task<bool> UpdateAccount() {

            var lRequest = PrepareRequest();
            bool lResult = false;

            try {
                ClearError();

                StringContent content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(mLogin), System.Text.Encoding.UTF8, "application/json");

                string lUrl = "api/MobileApp/UpdateAccount?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID;
                LogCall(lUrl, false);
                HttpResponseMessage? response = await lRequest.PostAsync(lUrl, content);
                if (response != null && response.IsSuccessStatusCode) {
                    string responseString = await response.Content.ReadAsStringAsync();

                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(responseString);
                }
            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to update account");
            }

            return lResult;
        }

        /// <summary>
        /// Null passwords are sent as empty strings. The call is logged after the request with both
        /// values masked: "&amp;OldPassword=a&amp;NewPassword=b" is logged as
        /// "&amp;OldPassword=***&amp;NewPassword=***".
        /// </summary>
        public async Task<bool> UpdatePassword(string Old, string New) {
            var lRequest = PrepareRequest();
            bool lResult = false;

            string lUrl;
            try {
                ClearError();

                if (Old == null) {
                    Old = "";
                }
                if (New == null) {
                    New = "";
                }

                StringContent content = new StringContent("");

                lUrl = "api/MobileApp/ChangePassword?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&OldPassword=" + Uri.EscapeDataString(Old) + "&NewPassword=" + Uri.EscapeDataString(New);

                HttpResponseMessage? response = await lRequest.PostAsync(lUrl, content);
                LogCall(lUrl.Replace("&OldPassword=" + Uri.EscapeDataString(Old) + "&NewPassword=" + Uri.EscapeDataString(New), "&OldPassword=***&NewPassword=***"), false);
                if (response != null && response.IsSuccessStatusCode) {
                    string responseString = await response.Content.ReadAsStringAsync();

                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(responseString);
                }
            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to change password");
            }

            return lResult;
        }

        /// <summary>
        /// Asks for location permission, tries the last known location first and falls back to a
        /// fresh high-accuracy fix with a 5-second timeout. The result is stored in
        /// App.Instance.CurrentLocation, which GetDevices and GetOtherUsers send to the server.
        /// Failures are only written to the console.
        /// </summary>
        public async Task GetCurrentLocationAsync() {
            try {
                // Check & request permissions
                var status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                if (status != PermissionStatus.Granted) {
                    return;
                }

                // Get the device's current location
                var location = await Geolocation.GetLastKnownLocationAsync();

                if(location == null) {
                    var request = new GeolocationRequest(GeolocationAccuracy.High, TimeSpan.FromSeconds(5));
                    location = await Geolocation.GetLocationAsync(request);
                }

                if (location != null) {
                    double latitude = location.Latitude;
                    double longitude = location.Longitude;

                    App.Instance.CurrentLocation = new Coordinates() { Latitude = latitude, Longitude = longitude };

                    System.Console.WriteLine($"Latitude: {latitude}, Longitude: {longitude}");
                } else {
                    System.Console.WriteLine("Location is null.");
                }
            } catch (FeatureNotSupportedException) {
                System.Console.WriteLine("Feature not supported on device.");
            } catch (PermissionException) {
                System.Console.WriteLine("Permission denied.");
            } catch (Exception ex) {
                System.Console.WriteLine($"Unable to get location: {ex.Message}");
            }
        }

        /// <summary>
        /// On Android this opens a geo: URI with a marker at the point, or shows a toast when no
        /// app can handle it. On iOS it opens Apple Maps directions to the point. Other platforms
        /// do nothing.
        /// </summary>
        private async Task OpenNativeMaps(double latitude, double longitude) {
            if (DeviceInfo.Platform == DevicePlatform.Android) {
                var uri = $"geo:{latitude},{longitude}?q={latitude},{longitude}";
                if (await Launcher.CanOpenAsync(uri)) {
                    await Launcher.OpenAsync(uri);
                } else {
                    await App.MakeToast("Map app is not available on this device", CommunityToolkit.Maui.Core.ToastDuration.Short);
                }
            }

            if (DeviceInfo.Platform == DevicePlatform.iOS) {
                try {
                    var uri = $"http://maps.apple.com/?daddr={latitude},{longitude}";
                    await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(uri);
                   
                } catch (Exception ex) {
                    // Handle error, Apple Maps should normally be available on iOS
                    await App.MakeToast("Error opening Apple Maps on this device", CommunityToolkit.Maui.Core.ToastDuration.Short);
                }
            }
        }

        /// <summary>
        /// Hands the destination to the device's map app. OpenNativeMaps is not awaited, so map
        /// errors surface there rather than in these catch blocks. lResult is never assigned, so
        /// callers receive null.
        /// </summary>
        public async Task<List<Location>> GetRoute(Coordinates Start, Coordinates End) {
            HttpClient? lRequest = PrepareRequest();
            List<Location> lResult = null;

            try {
                ClearError();
                OpenNativeMaps(End.Latitude, End.Longitude);

            } catch (HttpRequestException lEx) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to get route");
            }

            return lResult;
        }

        public int TimerCount { get; set; }

        /// <summary>
        /// NotUpdated 9999 and ShouldRunUpdates true force the next GetDevices call to reach the
        /// server. Devices and fences are loaded once; for continuous tracking, a single 5-second
        /// timer is created on the first call, reused later, and started if it is not already
        /// running. Returns false when not logged in or on an exception.
        /// </summary>
        public async Task<bool> StartTracking(bool OneOff) {

            App.Instance.Api.NotUpdated = 9999;
            App.Instance.Api.ShouldRunUpdates = true;

            if (!OneOff) {
                this.isTracking = true;
            }

            try {
                if (mLogin == null) {
                    return false;
                }

                await GetDevices(true);
                await GetFences();

                // if not a one off (initial start)
                if (!OneOff && isTracking) {

                    if (_timer == null) {
                        _timer = new System.Timers.Timer(5000);
                        // System.Timers raises Elapsed on thread-pool threads, so _isExecuting
                        // makes a tick skip its work while the previous tick is still running.
                        _timer.Elapsed += async (s, e) => {
                            if (!_isExecuting) {
                                try {
                                    _isExecuting = true; // Prevent reentrancy
                                    if (this.isTracking) {
                                        // A missing session stops the timer for future ticks.
                                        if (mLogin == null) {
                                            _timer.Stop();
                                        }

                                        await GetDevices(false);
                                        // Other users are fetched only when the account enables
                                        // ShowOtherAppUsers.
                                        if (mLogin != null && mLogin.ShowOtherAppUsers) {
                                            await GetOtherUsers();
                                        }

                                        this.TimerCount = 0;
                                    } else {
                                        _timer.Stop();
                                    }
                                } finally {
                                    _isExecuting = false; // Reset after operation completes
                                }
                            }
                        };
                    }

                    if (!_timer.Enabled) {
                        _timer.Start(); // Starts the timer
                    }
                }
                return true;
            } catch (Exception ex) {
                ErrorHandler(ex.Message + " occurred while attempting to start tracking");
                this.isTracking = false;
                return false;
            }
        }

        public bool IsRunning { get; set; }

        /// <summary>
        /// The server returns commands and credits in one list. Entries with CommandID above zero
        /// become ActiveCommands, and the entry with CommandID 0 carries the SMS credit level in
        /// cLevel. For IDs [0, 5, 7], ActiveCommands is [5, 7] and credits come from the 0 entry.
        /// With no selected device, ActiveCommands stays null and an error is reported.
        /// </summary>
        public async Task<bool> GetDeviceCommands() {
            HttpClient? lRequest = PrepareRequest();

            try {
                ActiveCommands = null;

                if (App.Instance.Api.SelectedDevice != null) {
                    string lUrl = "api/MobileApp/GetDeviceCommands?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&DBID=" + App.Instance.Api.SelectedDevice.dbID.ToString() + "&Credits=true";
                    LogCall(lUrl);
                    HttpResponseMessage? response = await lRequest.GetAsync(lUrl);
                    if (response != null && response.IsSuccessStatusCode) {
                        string responseString = await response.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(responseString)) {
                            List<Commands> lCommands = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Commands>>(responseString);
                            ActiveCommands = lCommands.FindAll(x => x.CommandID > 0);

                            Commands lCredits = lCommands.Find(x => x.CommandID == 0);
                            if (lCredits != null) {
                                mLogin.SMSCredits = lCredits.cLevel;
                            }
                        }
                    }
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to get device camera");
            }

            if (ActiveCommands == null) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }

            return ActiveCommands != null;
        }

        /// <summary>
        /// Fetches the messaging data for the selected device with an empty GUID parameter. Any
        /// outcome that leaves the list null, including having no selected device, is reported
        /// after the try block.
        /// </summary>
        public async Task<bool> GetCommandsResponse() {
            HttpClient? lRequest = PrepareRequest();

            try {
                ActiveCommandResponses = null;

                if (App.Instance.Api.SelectedDevice != null) {
                    string lUrl = "api/MobileApp/GetDeviceMessagingData?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&AssetID=" + App.Instance.Api.SelectedDevice.dbID.ToString() + "&GUID=";
                    LogCall(lUrl);
                    HttpResponseMessage? response = await lRequest.GetAsync(lUrl);
                    if (response != null && response.IsSuccessStatusCode) {
                        string responseString = await response.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(responseString)) {
                            ActiveCommandResponses = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DeviceResponseData>>(responseString);
                        }
                    }
                }
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to get device response data");
            }

            if (ActiveCommandResponses == null) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            }

            return ActiveCommandResponses != null;
        }

        #region Encryption

        /// <summary>
        /// Symmetric string cipher used by Login to decrypt TOTP keys marked with "*".
        /// </summary>
        public class Encryption {

            /// <summary>
            /// AES with both key and IV taken from the UTF-8 bytes of the passphrase. Passphrases
            /// shorter than 16 characters are padded to 16 from the padding string. Because an AES
            /// IV must be exactly 16 bytes, the passphrase must come to 16 UTF-8 bytes after
            /// padding; any other length throws when the IV is set.
            /// </summary>
            public class StringCipher {
                private const int Keysize = 256;

                private const int DerivationIterations = 1000;

                
            // Encrypt method
            public string Encrypt(string plainText, string passPhrase) {
                    if (passPhrase.Length < 16) {
                        passPhrase += "<padding-placeholder>".Substring(0, 16 - passPhrase.Length); // Pad to 16 characters
                    }
                    // Convert the passphrase to bytes
                    byte[] keyBytes = Encoding.UTF8.GetBytes(passPhrase);
                    byte[] ivBytes = Encoding.UTF8.GetBytes(passPhrase);

                    using (Aes aesAlg = Aes.Create()) {
                        aesAlg.Key = keyBytes;
                        aesAlg.IV = ivBytes;

                        ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                        using (MemoryStream msEncrypt = new MemoryStream()) {
                            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write)) {
                                using (StreamWriter swEncrypt = new StreamWriter(csEncrypt)) {
                                    swEncrypt.Write(plainText);
                                }
                                // The writer's using block must close first: disposing it disposes
                                // the CryptoStream, which writes the final padded block.
                                // MemoryStream.ToArray still works after the stream is closed, so
                                // the returned Base64 holds the complete ciphertext.
                                return Convert.ToBase64String(msEncrypt.ToArray());
                            }
                        }
                    }
                }

                // Decrypt method
                public string Decrypt(string cipherText, string passPhrase) {
                    if (passPhrase.Length < 16) {
                        passPhrase += "<padding-placeholder>".Substring(0, 16 - passPhrase.Length); // Pad to 16 characters
                    }
                    // Convert the passphrase to bytes
                    byte[] keyBytes = Encoding.UTF8.GetBytes(passPhrase);
                    byte[] ivBytes = Encoding.UTF8.GetBytes(passPhrase);

                    // cipherText must be valid Base64, or Convert.FromBase64String throws
                    // FormatException before any decryption starts.
                    byte[] cipherBytes = Convert.FromBase64String(cipherText);

                    using (Aes aesAlg = Aes.Create()) {
                        aesAlg.Key = keyBytes;
                        aesAlg.IV = ivBytes;

                        ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                        using (MemoryStream msDecrypt = new MemoryStream(cipherBytes)) {
                            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read)) {
                                using (StreamReader srDecrypt = new StreamReader(csDecrypt)) {
                                    return srDecrypt.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// Tracking timer created once by StartTracking and reused across calls.
        /// </summary>
        private System.Timers.Timer? _timer;
        /// <summary>
        /// Reentrancy guard for the timer callback; it is reset in a finally block so an exception
        /// does not block later ticks.
        /// </summary>
        private bool _isExecuting = false;
        private List<Fence> fences;
        private readonly IBleBeaconService _bleBeaconService;

        /// <summary>
        ///  This could be set true by SignalR so we should save within the object and if the object type matches
        ///  commence loading from Server. There may need to be checks in place to prevent constant loading
        ///  from the SignalR junk just in case this happens.
        /// </summary>
        public async Task<bool> GetDevices(bool PullAll) {
          

            // A server call is forced when the hub is not acknowledged or after more than 18
            // skipped calls. Traced with the 5-second timer: a server call sets NotUpdated to 0,
            // the next 19 ticks skip and raise it to 19, and the 20th tick exceeds 18 and polls,
            // so polling happens about every 100 seconds while hub updates arrive.
            if (this.SignalRConnected == false || this.NotUpdated > 18) {
                this.ShouldRunUpdates = true;
            }


            if (this.ShouldRunUpdates == true) { 
                
                this.ShouldRunUpdates = false;
                this.NotUpdated = 0;
                PullAll = true;

                HttpClient? lRequest = PrepareRequest();

                HttpResponseMessage? response = null;

                DeviceResponse lResult = null;

                double x = 0;
                double y = 0;
                var settings = new Newtonsoft.Json.JsonSerializerSettings {
                    MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore
                };

                try {
                    if (mLogin != null) {

                        var lLoc = App.Instance.CurrentLocation;
                        if (lLoc != null) {
                            y = lLoc.Latitude;
                            x = lLoc.Longitude;
                        }

                        // The query string carries the stored credentials, push ID and settings,
                        // position and app type. The logged copy masks the password; the mask
                        // needs the "&" that PullAll provides. LogType Devices keeps only the
                        // latest device call in the call log.
                        string lUrl = "api/MobileApp/GetDeviceData?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() +
                                    "&Account=" + Uri.EscapeDataString(mLogin.AccountName ?? "") + "&Username=" + Uri.EscapeDataString(mLogin.Username ?? "") + "&Password=" + Uri.EscapeDataString(mLogin.Password ?? "") + "&PullAll=False&PushToken=" + mOneSignalID +
                                    "&PushSettings=" + PushSettings.Value + "&Serial=" + SerialNo + "&Lat=" + y.ToString() + "&Lon=" + x.ToString() + "&GetCommands=false&pType=" + (((int)App.ApplicationType).ToString());
                        LogCall(lUrl.Replace("&Password=" + Uri.EscapeDataString(mLogin.Password ?? "") + "&", "&Password=***&"), true, null, LogItemTypeEnum.Devices);
                        response = await lRequest.GetAsync(lUrl);
                    }

                    if (response != null && response.IsSuccessStatusCode) {
                        if (mLogin != null) {
                            mLastSuccess = DateTime.Now;

                            string responseString = await response.Content.ReadAsStringAsync();


                            // Unknown JSON members are ignored so new server fields do not break
                            // parsing.
                            lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceResponse>(responseString, settings);

                            

                            var lDevices = lResult.Devices.OrderBy(x => x.Name).ToList();

                            // A new session ID means the hub login is out of date, so
                            // SignalRConnected is cleared and polling continues until the hub
                            // acknowledges again. InitializeSignalR runs after every successful
                            // poll and only starts the hub when it is disconnected.
                            if (mLogin.SessionID != lResult.SessionID) {
                                SignalRConnected = false;
                                mLogin.SessionID = lResult.SessionID;
                            }
                            App.Instance.Api.InitializeSignalR();

                            bool lNeedToSave = false;
                            // Keeps the cached BLE device names in line with the server. The
                            // AssetID -1 entry is always labelled "Account Rolling Code", other
                            // entries take their device's current name, and storage is saved only
                            // when a name actually changed. LastBLESettings must already be set,
                            // which Login does.
                            for (var ib = 0; ib < App.Instance.Api.Cache.LastBLESettings.BLEDevice.Count; ib++) {
                                if (App.Instance.Api.Cache.LastBLESettings.BLEDevice[ib].AssetID == -1) {
                                    App.Instance.Api.Cache.LastBLESettings.BLEDevice[ib].Name = "Account Rolling Code";
                                    continue;
                                }

                                var lFind = lDevices.Find(x => x.dbID == App.Instance.Api.Cache.LastBLESettings.BLEDevice[ib].AssetID);
                                if(lFind != null && lFind.Name != App.Instance.Api.Cache.LastBLESettings.BLEDevice[ib].Name) {
                                    App.Instance.Api.Cache.LastBLESettings.BLEDevice[ib].Name = lFind.Name;
                                    lNeedToSave = true;
                                }
                            }
                            if (lNeedToSave) {
                                    await App.Instance.Api.Storage.SaveToStorage();
                            }

                            // mSessionGUID takes the form "SessionID|SessionGUID", the value the
                            // hub login and report downloads send.
                            App.Instance.Api.CurrentLogin.SessionID = lResult.SessionID;
                            if (!string.IsNullOrEmpty(lResult.SessionGUID)) {
                                App.Instance.Api.CurrentLogin.SessionGUID = lResult.SessionGUID;
                                mLogin.SessionGUID = lResult.SessionGUID;
                                App.Instance.Api.CurrentLogin.mSessionGUID = lResult.SessionID + "|" + lResult.SessionGUID;
                            }

                            if (lResult.SMSCredits.HasValue) {
                                mLogin.SMSCredits = lResult.SMSCredits.Value;
                            }

                            // Devices that belong to a different master account are dropped before
                            // merging.
                            lDevices.RemoveAll(x => x.Accounts_Master != mLogin.MasterAccountID);

                            // Distinct icon IDs are collected for the cache check. URL ends up as
                            // the IconLocationList of the last device in the list, and every icon
                            // is fetched with that one URL.
                            List<int> Icons = new List<int>();
                            string URL = "";
                            foreach (var lDevice in lDevices) {
                                URL = lDevice.IconLocationList; 
                                if (Icons.IndexOf(lDevice.DeviceIcon) == -1) {
                                    Icons.Add(lDevice.DeviceIcon);
                                }
                            }

                            for (int i = 0; i < Icons.Count; i++) {
                                await CheckImageCahce(Icons[i].ToString(), URL);
                            }


                            foreach (CMDevice lDevice in lDevices) {

                                if(lDevice.Accounts_Master > 0) { 
                                    if(lDevice.Accounts_Master != mLogin.MasterAccountID) {
                                        continue;
                                    }
                                }

  

                                // A device not yet in Devices is appended and initialized with the
                                // isNew flag; an existing one is updated in place, so objects
                                // already bound to the UI stay the same instances.
                                var exists = true;
                                var lDevice2 = this.Devices.FirstOrDefault(d => d.dbID == lDevice.dbID);
                                if (lDevice2 == null) {
                                    this.Devices.Add(lDevice);
                                    exists = false;
                                    lDevice2 = this.Devices.FirstOrDefault(d => d.dbID == lDevice.dbID);
                                }

                                    await lDevice2.UpdateDevice(lDevice, !exists, mLogin.UseServerIcons);
                            }
                        }
                    } else {
                        ErrorHandler(mLogin.FailToComText);
                    }

                } catch (Exception) {
                }

                // An error is shown only when this call produced no result and the last success is
                // over a minute old. If the last success was 40 seconds ago, a failure clears the
                // error instead, so brief outages stay silent.
                if (lResult == null && DateTime.Now.Subtract(mLastSuccess) > TimeSpan.FromMinutes(1)) {
                    if (mLogin != null) {
                        ErrorHandler(mLogin.FailToComText);
                    } else {
                        ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                    }
                } else {
                    ClearError();
                }
            } else {
                // Without a server call, the selected device's last-communication text is
                // recomputed locally. For a LastCommTimeUTC of 10:00:00 and a UTC time of
                // 10:02:30, the difference reads "2 mins", and the full string becomes the local
                // time in DateTimeFormat followed by " (2 mins)".
                this.NotUpdated++;
                this.ShouldRunUpdates = false;

                if (this.SelectedDevice != null && !string.IsNullOrEmpty(this.SelectedDevice.LastCommTimeUTC)) {
                    DateTime lResult = default(DateTime);
                    DateTime.TryParseExact(this.SelectedDevice.LastCommTimeUTC, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out lResult);

                    this.SelectedDevice.LastCommDiff = GetTimeDifferenceString(lResult, DateTime.UtcNow);

                    DateTime lLocalTime = default(DateTime);
                    DateTime.TryParseExact(this.SelectedDevice.LastCommTime, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out lLocalTime);
                    this.SelectedDevice.LastCommTimeString = lLocalTime.ToString(this.DateTimeFormat);
                    this.SelectedDevice.LastCommTimeStringFull = this.SelectedDevice.LastCommTimeString + (!string.IsNullOrEmpty(this.SelectedDevice.LastCommDiff) ? " (" + this.SelectedDevice.LastCommDiff + ")" : "");

                }
            }


            // True whenever Devices exists, even when this particular call failed.
            return this.Devices != null;

        }

        public interface IBattery {
            void getbattery();
        }

        public interface IRequestIgnoreBatteryOptimizationPermission {
            Task<PermissionStatus> CheckStatusAsync();
            Task<PermissionStatus> RequestAsync();
        }

        /// <summary>
        /// Calls GetImage only when Storage.CheckIcon returns true for the icon. GetImage evaluates
        /// CheckIcon again to choose between downloading and loading from storage.
        /// </summary>
        public async Task CheckImageCahce(string Icon, string ImageUrl) {
            bool lCheck = await App.Instance.Api.Storage.CheckIcon(Icon.ToString());
            if (lCheck) {
                await GetImage(Icon, ImageUrl);
            }
        }

        /// <summary>
        /// Negative spans read "Now", spans under a minute read whole seconds, and spans under an
        /// hour read minutes, such as 45 s → "45 seconds" and 1 min → "1 min". Spans under a day
        /// read hours and minutes: 90 min → "1 hr 30 mins", 127 min → "2 hrs 7 mins", exactly 3 h →
        /// "3 hrs". Longer spans read whole days: 26 h → "1 day".
        /// </summary>
        public static string GetTimeDifferenceString(DateTime startDate, DateTime endDate) {
            TimeSpan difference = endDate - startDate;

            if (difference.TotalSeconds < 0) {
                return "Now";
            }

            if (difference.TotalSeconds < 60) {
                return $"{(int)difference.TotalSeconds} seconds";
            }

            if (difference.TotalMinutes < 60) {
                int minutes = (int)difference.TotalMinutes;
                return $"{minutes} {(minutes == 1 ? "min" : "mins")}";
            }

            if (difference.TotalHours < 24) {
                int hours = (int)difference.TotalHours;
                int minutes = difference.Minutes;

                if ((minutes % 15) == 0) {
                    if (hours == 0) {
                        return $"{minutes} {(minutes == 1 ? "min" : "mins")}";
                    }
                    else if (minutes == 0) {
                        return $"{hours} {(hours == 1 ? "hr" : "hrs")}";
                    }
                    else {
                        return $"{hours} {(hours == 1 ? "hr" : "hrs")} {minutes} mins";
                    }
                }
                return $"{hours} {(hours == 1 ? "hr" : "hrs")} {minutes} mins";
            }

            int days = (int)difference.TotalDays;
            return $"{days} {(days == 1 ? "day" : "days")}";
        }

        /// <summary>
        /// Posts with no body and returns the parsed Bluetooth info. Null means not logged in, a
        /// non-success status or an exception; no error is reported.
        /// </summary>
        public async Task<BTInfo?> GetDeviceBtInfo() {
            var lRequest = PrepareRequest();
            try {
                if (mLogin != null) {
                    var lUrl = $"api/MobileApp/RequestBTInfo?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}&AssetID={this.SelectedDevice.dbID}";
                    var lResponse = await lRequest.PostAsync(lUrl, null);
                    if (lResponse != null && lResponse.IsSuccessStatusCode) {
                        var responseString = await lResponse.Content.ReadAsStringAsync();
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<BTInfo>(responseString);
                    }
                }
            } catch { }
            return null;

        }

        /// <summary>
        /// Requires both a session and a selected device; either being null throws.
        /// </summary>
        public (int, string, string) GetDeviceDetails() {
            return (mLogin.AccountID, mLogin.SessionID, this.SelectedDevice.UID);

        }

        /// <summary>
        /// Every failure path, including having no session, reports the standard communication
        /// error and returns false.
        /// </summary>
        public async Task<bool> SendEventLog(BluetoothConnect.Models.BtEventLog eventLog) {
            var lRequest = PrepareRequest();
            try {
                if (mLogin != null) {
                    var lUrl = $"api/MobileApp/UploadBTLog?AccountID={mLogin.AccountID}&SessionID={mLogin.SessionID}&AssetID={this.SelectedDevice.dbID}";

                    StringContent content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(eventLog), System.Text.Encoding.UTF8, "application/json");
                    var lResponse = await lRequest.PostAsync(lUrl, content);
                    if (lResponse != null && lResponse.IsSuccessStatusCode) {
                        return true;
                    }
                }
            } catch { }
            ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
            return false;
        }

        /// <summary>
        /// When the icon is not cached, it is downloaded from ImageUrl with the "%BASEAPI%/" prefix
        /// removed, so the request resolves against ApiUrl, and the bytes are saved under the icon
        /// name. Otherwise the bytes are loaded from storage. Returns null when ImageUrl is empty,
        /// the download fails or there is no session.
        /// </summary>
        public async Task<byte[]> GetImage(string Icon, string ImageUrl) {
            byte[] lImage = null;
            HttpClient? lRequest = PrepareRequest();
            HttpResponseMessage? lResponse = null;

            try {
                if (!string.IsNullOrEmpty(Icon) && !await App.Instance.Api.Storage.CheckIcon(Icon.ToString())) {
                    if (string.IsNullOrEmpty(ImageUrl)) {
                        return lImage;
                    }

                    if (mLogin != null) {
                        System.Diagnostics.Debugger.Log(0, "icon url", ImageUrl);
                        string lUrl = ImageUrl.Replace("%BASEAPI%/", "");
                        LogCall(lUrl, true, null, LogItemTypeEnum.DeviceIcons);
                        lResponse = await lRequest.GetAsync(lUrl);
                    }

                    if (lResponse != null && lResponse.IsSuccessStatusCode && mLogin != null) {
                        lImage = await lResponse.Content.ReadAsByteArrayAsync();
                    }

                    if (lImage != null) {
                        await App.Instance.Api.Storage.SaveIcon(lImage, Icon.ToString());
                    }
                } else {
                    lImage = await App.Instance.Api.Storage.LoadIcon(Icon.ToString());
                }
            } catch (Exception ex) {
                ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
            }

            return lImage;
        }

        #region Fences

        /// <summary>
        /// Credentials travel in the query string; the password is last, so the mask needs no
        /// trailing "&amp;". Fences is overwritten with the result, including null after any
        /// failure, and a failure is reported.
        /// </summary>
        public async Task<bool> GetFences() {
            HttpClient? lRequest = PrepareRequest();
            HttpResponseMessage? lResponse = null;
            List<Fence> lResult = null;

            try {

                if (mLogin != null) {
                    var lUrl = "api/MobileApp/GetFences?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&Username=" + Uri.EscapeDataString(mLogin.Username ?? "") + "&Password=" + Uri.EscapeDataString(mLogin.Password ?? "");
                    LogCall(lUrl.Replace("&Password=" + Uri.EscapeDataString(mLogin.Password ?? ""), "&Password=***"));
                    lResponse = await lRequest.GetAsync(lUrl);
                }

                if (lResponse != null && lResponse.IsSuccessStatusCode && mLogin != null) {
                    string responseString = await lResponse.Content.ReadAsStringAsync();

                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Fence>>(responseString);

                }

            } catch (Exception) {
            }

            this.Fences = lResult;

            if (this.Fences == null) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } else {
                this.ClearError();
            }

            return this.Fences != null;

        }

        public async Task<bool> UpdateFence(Fence Fence) { 
            var lRequest = PrepareRequest();
            HttpResponseMessage? lResponse = null;

            bool lResult = false;

            try{ 
                if (mLogin != null) {
                    // A delete is sent as a radius of -99. ZoneSettings is a bit mask: 1 unless
                    // the entry flag is false, plus 2 when exit alerts are true. An entry flag of
                    // null with exit true gives 3.
                    string Body = Newtonsoft.Json.JsonConvert.SerializeObject(new PutFencesRequest() { AccountID = mLogin.AccountID, SessionID = mLogin.SessionID, fencesettings = new Fencesettings() { ID = Fence.DBID, Name = Fence.Name, CoOrdinates = Fence.Path, AlertContacts = Fence.AlertContacts, Radiusmi = Fence.Delete == true ? -99 : Fence.Radius, ZoneSettings = (Fence.AlertOnEntry != false ? 1 : 0) | (Fence.AlertOnExit == true ? 2 : 0) } });
                    var lUrl = "api/MobileApp/UpdateFence";
                    LogCall(lUrl, false);
                    lResponse = await lRequest.PostAsync(lUrl, new StringContent(Body, System.Text.Encoding.Default, "application/json"));
                    if (lResponse != null && lResponse.IsSuccessStatusCode) {
                        var Response = await lResponse.Content.ReadAsStringAsync();

                        lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(Response);
                    }

                }

                } catch (Exception) {
                    // Do Nothing.
                }

            return lResult;


        }

        /// <summary>
        /// Returns the geocoded point, or null when the server reports no match, the request fails,
        /// or anything throws.
        /// </summary>
        public async Task<Location> SearchAddress(string Address) {
            Location lResult = null;

            HttpResponseMessage? lResponse = null;

            var lRequest = PrepareRequest();

            SearchResponse lSearch = null;
            try {
                var lUrl = "api/MobileApp/Search?AccountID=" + mLogin.AccountID.ToString() + "&SessionID=" + mLogin.SessionID + "&Value=" + Uri.EscapeDataString(Address ?? "");
                LogCall(lUrl);
                lResponse = await lRequest.GetAsync(lUrl);
                if(lResponse != null && lResponse.IsSuccessStatusCode) {
                    lSearch = Newtonsoft.Json.JsonConvert.DeserializeObject<SearchResponse>(await lResponse.Content.ReadAsStringAsync());
                    if (lSearch.Success) {
                        lResult = new Location() { Latitude = lSearch.Lat, Longitude = lSearch.Lon };
                    }
                }
            } catch (Exception) {
                // Do Nothing
            }

            return lResult;
        }

        /// <summary>
        /// Same pattern as GetFences: FenceAlerts is overwritten, with null after any failure, and
        /// the failure is reported.
        /// </summary>
        public async Task<bool> GetFenceAlerts() {
            HttpClient? lRequest = PrepareRequest();
            HttpResponseMessage? lResponse = null;
            List<FenceBreach> lResult = null;

            try {
                
                if (mLogin != null) {
                    var lUrl = "api/MobileApp/GetFenceAlerts?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&Username=" + Uri.EscapeDataString(mLogin.Username ?? "") + "&Password=" + Uri.EscapeDataString(mLogin.Password ?? "");
                    LogCall(lUrl.Replace("&Password=" + Uri.EscapeDataString(mLogin.Password ?? ""), "&Password=***"));
                    lResponse = await lRequest.GetAsync(lUrl);
                }

                if(lResponse != null && lResponse.IsSuccessStatusCode && mLogin != null) { 
                    string responseString = await lResponse.Content.ReadAsStringAsync();

                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FenceBreach>>(responseString);

                }

            } catch (Exception) {
            }

            this.FenceAlerts = lResult;

            if (this.FenceAlerts == null) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } else {
                this.ClearError();
            }

            return this.FenceAlerts != null;

        }

        #endregion

        #region Push
        /// <summary>
        /// Value is sent with every GetDevices poll. SetPushSettings updates Value and DevName
        /// locally only after the server accepts both steps.
        /// </summary>
        public PushSettingsModel PushSettings { get; set; }
        /// <summary>
        /// An empty body or any failure leaves PushSettings null and reports an error. Login then
        /// falls back to an empty model.
        /// </summary>
        public async Task<bool> GetPushSettings() {
            HttpClient? lRequest = PrepareRequest();
            HttpResponseMessage? lResponse = null;
            string lResponseResult = null;
            PushSettingsModel lPush = null;

            try {
                if (mLogin != null) {
                    var lUrl = "api/MobileApp/GetPushInfo?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&Serial=" + SerialNo + "&pType=" + (((int)App.ApplicationType).ToString());
                    LogCall(lUrl);
                    lResponse = await lRequest.GetAsync(lUrl);
                }

                if (lResponse != null && lResponse.IsSuccessStatusCode && mLogin != null) {
                    lResponseResult = await lResponse.Content.ReadAsStringAsync();

                    if (!string.IsNullOrEmpty(lResponseResult)) {
                        lPush = Newtonsoft.Json.JsonConvert.DeserializeObject<PushSettingsModel>(lResponseResult);
                    }
                }

            } catch (Exception) {
            }

            PushSettings = lPush;

            if (PushSettings == null) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } else {
                this.ClearError();
            }

            return PushSettings != null;

        }

        /// <summary>
        /// Two steps: the new value is saved, and if the server accepts it the push token is
        /// registered again. The result is the token call's bool. Local settings change only when
        /// that result is true and PushSettings exists.
        /// </summary>
        public async Task<bool> SetPushSettings(int NewValue, string DevName) {
            HttpClient? lRequest = PrepareRequest();
            HttpResponseMessage? lResponse = null;
            string lResponseResult = null;

            bool lResult = false;

            try {
                if (mLogin != null) {
                    var lUrl = "api/MobileApp/SavePushSettings?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&Serial=" + SerialNo + "&Value=" + NewValue.ToString() + "&DevName=" + Uri.EscapeDataString(DevName ?? "");
                    LogCall(lUrl, false);
                    lResponse = await lRequest.PostAsync(lUrl, new StringContent(""));
                }

                if (lResponse != null && lResponse.IsSuccessStatusCode && mLogin != null) {
                    lResponseResult = await lResponse.Content.ReadAsStringAsync();

                    if (!string.IsNullOrEmpty(lResponseResult)) {
                        lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(lResponseResult);

                        if (lResult) {
                            var lUrl = "api/MobileApp/UpdatePushToken?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&Serial=" + SerialNo + "&PushToken=" + mOneSignalID;
                            LogCall(lUrl, false);
                            lResponse = await lRequest.PostAsync(lUrl, new StringContent(""));

                            lResponseResult = await lResponse.Content.ReadAsStringAsync();

                            if (!string.IsNullOrEmpty(lResponseResult)) {
                                lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(lResponseResult);
                            }
                        }
                    }

                }

            } catch (Exception ex) {   
            }

            if (PushSettings == null || !lResult) {
                if (mLogin != null) {
                    ErrorHandler(mLogin.FailToComText);
                } else {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                }
            } else {
                this.ClearError();

                PushSettings.Value = NewValue;
                PushSettings.DevName = DevName;
            }

            return lResult;

        }


        #endregion

        #region Tacho

        /// <summary>
        /// Sends the escaped search text and returns the server's JSON string; null results are
        /// reported as errors.
        /// </summary>
        public async Task<string> TachoCheck(string Params) {
            var lRequest = PrepareRequest();
            HttpResponseMessage? lResponse = null;
            string lResponseResult = null;
            string lResult = null;

            try {
                if (mLogin != null) {
                    var lUrl = "api/MobileApp/TachoCheck?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&search=" + Uri.EscapeDataString(Params ?? "");
                    LogCall(lUrl, false);
                    lResponse = await lRequest.PostAsync(lUrl, new StringContent(""));
                }

                if (lResponse != null && lResponse.IsSuccessStatusCode && mLogin != null) {
                    lResponseResult = await lResponse.Content.ReadAsStringAsync();

                    lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(lResponseResult);

                }

            } catch (Exception) {
            }

            if (lResult == null) {
                if (mLogin == null) {
                    ErrorHandler("Failed to communicate with the server.  Make sure you have an internet connection and try again");
                } else {
                    ErrorHandler(mLogin.FailToComText);
                }
            } else {
                this.ClearError();

            }

            return lResult;

        }

        #endregion

        #region Alert

        /// <summary>
        /// StartAlert 0 or 2 sends Set=true and 1 sends Set=false; any other value leaves Set
        /// false. On success, 0 and 1 swap and 2 stays 2. Returns null when no device is selected,
        /// the session is missing, or the call fails.
        /// </summary>
        public async Task<AlertMessageModel> SetAlert() {
            HttpClient? lRequest = PrepareRequest();
            HttpResponseMessage? lResponse = null;
            string lResponseResult = null;

            AlertMessageModel lResult = null;
            bool? Set = false;

            CMDevice lDevice = App.Instance.Api.SelectedDevice;

            try {

                if (lDevice != null) {
                   
                    switch (lDevice.StartAlert) {
                        case 0: Set = true; break;
                        case 1: Set = false; break;
                        case 2: Set = true; break;
                    }

                    if (mLogin != null) {
                        var lUrl = "api/MobileApp/SetStartAlert?SessionID=" + mLogin.SessionID + "&AccountID=" + mLogin.AccountID.ToString() + "&DevicedbId=" + SelectedDevice.dbID.ToString() + "&Set=" + Set.ToString();
                        LogCall(lUrl, false);
                        lResponse = await lRequest.PostAsync(lUrl, new StringContent(""));
                    }

                    if(lResponse != null && lResponse.IsSuccessStatusCode) {
                        lResponseResult = await lResponse.Content.ReadAsStringAsync();

                        if (!string.IsNullOrEmpty(lResponseResult)) {
                            lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<AlertMessageModel>(lResponseResult);

                            if (lResult != null && lResult.Success) {
                                switch (lDevice.StartAlert) {
                                    case 0: lDevice.StartAlert = 1; break;
                                    case 1: lDevice.StartAlert = 0; break;
                                    case 2: lDevice.StartAlert = 2; break;
                                }
                            }

                        }

                    }
                }

            } catch (Exception) {
            }

            return lResult;

        }

        #endregion

        /// <summary>
        /// A new client is built per call, with ApiUrl as base, the shared timeout and a JSON
        /// Accept header. Relative paths such as "api/MobileApp/..." append to ApiUrl only when it
        /// ends with "/". If ApiUrl is not a valid URI, the error is reported and the client comes
        /// back without a base address.
        /// </summary>
        public HttpClient PrepareRequest() {
            HttpClient? lRequest = null;

            try {
                lRequest = new HttpClient();
                lRequest.BaseAddress = new Uri(ApiUrl);
                lRequest.Timeout = ApiAccess.mTimeout;
                lRequest.DefaultRequestHeaders.Accept.Clear();
                lRequest.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred during request preparation");
            }

            return lRequest;
        }

        /// <summary>
        /// "mi" or "km" from the account setting; empty when there is no session or the value is
        /// unset.
        /// </summary>
        public string DistanceUnits {
            get {
                if (mLogin != null) {
                    if (mLogin.DistanceUnits.HasValue) {
                        if (mLogin.DistanceUnits == DisanceUnits.Miles) {
                            return "mi";
                        } else {
                            return "km";
                        }
                    }
                }

                return "";
            }
        }

        /// <summary>
        /// "mph" or "kph" from the account setting; empty when there is no session or the value is
        /// unset.
        /// </summary>
        public string SpeedUnits {
            get {
                if (mLogin != null) {
                    if (mLogin.SpeedUnits.HasValue) {
                        if (mLogin.SpeedUnits == TeltaBex.SpeedUnits.Miles) {
                            return "mph";
                        } else {
                            return "kph";
                        }
                    }
                }

                return "";
            }
        }

        /// <summary>
        /// US accounts get month-first dates; every other case, including no session, gets
        /// day-first.
        /// </summary>
        public string DateTimeFormat {
            get {
                DateFormat lFormat = DateFormat.GB;

                if (mLogin != null) {
                    lFormat = mLogin.DateFormat.HasValue ? mLogin.DateFormat.Value : DateFormat.GB;
                }

                if (lFormat == DateFormat.US) {
                    return "MM/dd/yyyy HH:mm:ss";
                }


                return "dd/MM/yyyy HH:mm:ss";
            }
        }

        /// <summary>
        /// Raising DebugMessage with an empty string tells listeners that the current error is
        /// cleared.
        /// </summary>
        public void ClearError() {
            if (DebugMessage != null) {
                DebugMessage.Invoke("");
            }
        }

        /// <summary>
        /// In debug mode a long toast is shown and awaited before logging. The message then goes to
        /// the console, DebugMessage and the error log, where a non-General LogType replaces older
        /// entries of that type. Returns true in every case; most callers do not await it.
        /// </summary>
        public async Task<bool> ErrorHandler(string Message, LogItemTypeEnum LogType = LogItemTypeEnum.General) {

            if (App.Instance.Api.Cache.Debug == true ) {
                await App.MakeToast(Message, CommunityToolkit.Maui.Core.ToastDuration.Long);
            }

            try {
                System.Console.Write(Message);

                if (DebugMessage != null) {
                    DebugMessage.Invoke(Message);
                }

                if (LogType != LogItemTypeEnum.General) {
                    mErrorLog.RemoveAll(x => x.LogType == LogType);
                }

                mErrorLog.Add(new LogModel() {
                    LoggedAt = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
                    Message = Message,
                    LogType = LogType
                });
            } catch (Exception lEx) {
            }

            return true;
        }

        public void ClearErrorLog() {
            try {
                mErrorLog.Clear();
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to clear error log");
            }

        }

        public void ClearCallLog() {
            try {
                mCallLog.Clear();
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while attempting to clear call log");
            }
        }

        /// <summary>
        /// Records "GET: " or "POST: " followed by the full URL, using Cache.ApiUrl as base unless
        /// BaseAddress is given. A non-General LogType keeps only the newest entry of that type.
        /// </summary>
        public void LogCall(string Url, bool Get = true, string BaseAddress = null, LogItemTypeEnum LogType = LogItemTypeEnum.General) {
            LogModel lLogItem = new LogModel();
            try {
                lLogItem.LoggedAt = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                lLogItem.LogType = LogType;

                if (Get) {
                    lLogItem.Message = "GET: ";
                } else {
                    lLogItem.Message = "POST: ";
                }

                if (LogType != LogItemTypeEnum.General) {
                    mCallLog.RemoveAll(x => x.LogType == LogType);
                }

                if (BaseAddress == null) {
                    lLogItem.Message += Cache.ApiUrl + Url;
                } else {
                    lLogItem.Message += BaseAddress + Url;
                }

                mCallLog.Add(lLogItem);
            } catch (Exception lEx) {
                ErrorHandler(lEx.Message + " occurred while logging api call");
            }

        }

        /// <summary>
        /// Replaces the last path segment of ApiUrl: no controller gives "/tracking/", "*" gives
        /// nothing, and any other name gives "/name/". With ApiUrl X/api/, "reports" yields
        /// X/reports/ and "*" yields X followed by the added "/". The result is also stored in
        /// mPanelUrl.
        /// </summary>
        public async Task<Uri> GetPanelUrl(string Controller = null) {
            string finalUrl;
            string root;
            if (string.IsNullOrEmpty(Controller)) {
                root = "/tracking/";
            } else if (Controller == "*") {
                root = "";
            } else {
                root = "/" + Controller + "/";
            }
            
            finalUrl = ApiUrl.ToString().Substring(0, ApiUrl.ToString().TrimEnd('/').LastIndexOf("/")) + root;

            if (!finalUrl.EndsWith("/")) {
                finalUrl += "/";
            }

            mPanelUrl = new Uri(finalUrl);
            
            return mPanelUrl;
        }

        /// <summary>
        /// Uses its own HttpClient rooted at the panel URL, so PrepareRequest's timeout and Accept
        /// header do not apply. The GUID is built as "SessionID|SessionGUID". Returns null on any
        /// failure.
        /// </summary>
        public async Task<List<ReportModel>> GetReports() {
            HttpClient? lRequest = new HttpClient();
            string? lResult = null;
            List<ReportModel>? lResults = null;

            try {

                lRequest.BaseAddress = await GetPanelUrl();
                string URL = "GetBaseReportTypes?GUID=" + mLogin.SessionID + "|" + mLogin.SessionGUID + "&ismobile=true";
                LogCall(URL, true, lRequest.BaseAddress.ToString());
                var response = await lRequest.GetAsync(URL);
                if (response.IsSuccessStatusCode) {
                    lResult = await response.Content.ReadAsStringAsync();
                }

                if (!string.IsNullOrEmpty(lResult)) {
                    lResults = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ReportModel>>(lResult);
                }

            } catch (Exception) {

            }

            return lResults;
        }

        /// <summary>
        /// The request is serialized into a StringContent without a media type, so it is sent as
        /// text/plain. Returns the parsed result, or null on any failure.
        /// </summary>
        public async Task<ReportResult> GetReportRequest(ReportRequest Request) {
            HttpClient? lRequest = new HttpClient();
            ReportResult? lResult = null;
            string bodyJson;

            try {
                bodyJson = Newtonsoft.Json.JsonConvert.SerializeObject(Request);

                lRequest.BaseAddress = await GetPanelUrl();
                string URL = "GetReport";
                LogCall(URL, false, lRequest.BaseAddress.ToString());

                var response = await lRequest.PostAsync(URL, new StringContent(bodyJson));
                if(response.IsSuccessStatusCode) {
                    bodyJson = await response.Content.ReadAsStringAsync();
                    if(!string.IsNullOrEmpty(bodyJson)) {
                        lResult = Newtonsoft.Json.JsonConvert.DeserializeObject<ReportResult>(bodyJson);
                    }
                }

            } catch (Exception) {

            }

            return lResult;
        }

        #region Bluetooth

        /// <summary>
        /// Copies the UI state into the cache. The picker's selection must be a CMGroup; if reading
        /// it throws, the selection falls back to 0, the "Rolling Code Off" entry. Storage is
        /// saved, then the beacon restarts when Action is true.
        /// </summary>
        public async Task<bool> UpdateBLESettings(CheckBox chkBleStatic, CheckBox chkBleRoll, Picker cmbBLEDevSel, bool Action = true) {
            App.Instance.Api.Cache.AdvertiseStatic = chkBleStatic.IsChecked;
            App.Instance.Api.Cache.AdvertiseRolling = chkBleRoll.IsChecked;

            try {
                if (cmbBLEDevSel.SelectedItem != null) {
                    App.Instance.Api.Cache.LastBLESettings.LastBLEDevSelected = (cmbBLEDevSel.SelectedItem as CMGroup).GroupID;
                }
            } catch (Exception ex) {
                App.Instance.Api.Cache.LastBLESettings.LastBLEDevSelected = 0;
            }

            await this.Storage.SaveToStorage();

            if (Action) {
                await App.Instance.Api.InitBleBeacon();
            }

            return true;
        }

        /// <summary>
        /// Shows the phone tagging section only when there is something to advertise. Outside the
        /// settings page this also requires cached BLE settings and a remembered account; otherwise
        /// both advertise flags are cleared. Without a static UUID, static advertising is switched
        /// off. Without BLE devices, rolling advertising is switched off. Storage is saved at the
        /// end.
        /// </summary>
        public async Task<bool> UpdateBLEUI(CheckBox chkBleStatic, CheckBox chkBleRoll, Picker cmbBLEDevSel, Grid PTG, Label chkBleStaticlbl, Label chkBleRolllbl, Label cmbBLEDevSellbl, Frame PTGFRame, bool SettingsPage = false) {
            PTG.IsVisible = false;
            if (PTGFRame != null) {
                PTGFRame.IsVisible = false;
            }

            if ((App.Instance.Api.Cache.LastBLESettings != null && (SettingsPage == false && App.Instance.Api.Cache.Account != null)) || SettingsPage == true) {

                if (!string.IsNullOrEmpty(App.Instance.Api.Cache.LastBLESettings.UUID)) {
                    PTG.IsVisible = true;
                    if (PTGFRame != null) {
                        PTGFRame.IsVisible = true;
                    }

                    if (App.Instance.Api.Cache.AdvertiseStatic) {
                        chkBleStatic.IsChecked = true;
                    }
                    else {
                        chkBleStatic.IsChecked = false;
                    }

                    chkBleStatic.IsVisible = true;
                    chkBleStaticlbl.IsVisible = true;

                } else {
                    App.Instance.Api.Cache.AdvertiseStatic = false;
                    chkBleStatic.IsChecked = false;
                    chkBleStatic.IsVisible = false;
                    chkBleStaticlbl.IsVisible = false;
                }

                if (App.Instance.Api.Cache.LastBLESettings.BLEDevice.Count > 0) {


                    PTG.IsVisible = true;
                    if (PTGFRame != null) {
                        PTGFRame.IsVisible = true;
                    }

                    chkBleRoll.IsVisible = true;
                    chkBleRolllbl.IsVisible = true;

                    if (App.Instance.Api.Cache.AdvertiseRolling) {
                        chkBleRoll.IsChecked = true;
                    }
                    else {
                        chkBleRoll.IsChecked = false;
                    }

                    // Picker items start with "Rolling Code Off" (GroupID 0), followed by each BLE
                    // device keyed by AssetID. A saved selection that no longer exists falls back
                    // to that first entry.
                    List<CMGroup> lGroup = new List<CMGroup>();
                    lGroup.Add(new CMGroup() { GroupID = 0, GroupName = "Rolling Code Off" });
                    for (int i = 0; i < App.Instance.Api.Cache.LastBLESettings.BLEDevice.Count; i++) {
                        lGroup.Add(new CMGroup() {
                            GroupID = App.Instance.Api.Cache.LastBLESettings.BLEDevice[i].AssetID,
                            GroupName = App.Instance.Api.Cache.LastBLESettings.BLEDevice[i].Name
                        });
                    }
                    cmbBLEDevSel.ItemsSource = lGroup;

                    var lFound = lGroup.Find(x => x.GroupID == App.Instance.Api.Cache.LastBLESettings.LastBLEDevSelected);
                    if (lFound != null) {
                        cmbBLEDevSel.SelectedItem = lFound;
                    } else {
                        lFound = lGroup.Find(x => x.GroupID == 0);
                        cmbBLEDevSel.SelectedItem = lFound;
                    }

                    if (chkBleRoll.IsChecked) {
                        cmbBLEDevSellbl.IsVisible = true;
                        cmbBLEDevSel.IsVisible = true;
                    } else {
                        cmbBLEDevSellbl.IsVisible = false;
                        cmbBLEDevSel.IsVisible = false;
                    }

                } else {

                    cmbBLEDevSel.IsVisible = false;
                    chkBleRoll.IsVisible = false;
                    chkBleRolllbl.IsVisible = false;
                    cmbBLEDevSellbl.IsVisible = false;

                    chkBleRoll.IsChecked = false;
                    App.Instance.Api.Cache.AdvertiseRolling = false;

                }
            } else {


                App.Instance.Api.Cache.AdvertiseStatic = false;
                App.Instance.Api.Cache.AdvertiseRolling = false;
            }


            await this.Storage.SaveToStorage();


            return true;
        }

        /// <summary>
        /// Granted Bluetooth continues to the notification request, whose answer overwrites both
        /// Bluetooth flags. If Bluetooth is granted and notifications are denied, both flags end up
        /// false.
        /// </summary>
        public async Task RequestBluetoothPermissionAsync() {
            var status = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();

            if (status != PermissionStatus.Granted) {
                var result = await Permissions.RequestAsync<Permissions.Bluetooth>();
                if (result == PermissionStatus.Granted) {
                    BluetoothAdvertiseAllowed = true;
                    BlueToothAllowed = true;
                    await RequestPushPermissionAsync();
                } else {
                    BluetoothAdvertiseAllowed = false;
                    BlueToothAllowed = false;
                }
            } else {
                BluetoothAdvertiseAllowed = true;
                BlueToothAllowed = true;
                await RequestPushPermissionAsync();
            }
        }

        /// <summary>
        /// The notification permission result sets the Bluetooth flags, not a separate notification
        /// flag.
        /// </summary>
        public async Task RequestPushPermissionAsync() {
            var status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();

            if (status != PermissionStatus.Granted) {
                var result = await Permissions.RequestAsync<Permissions.PostNotifications>();
                if (result == PermissionStatus.Granted) {
                    BluetoothAdvertiseAllowed = true;
                    BlueToothAllowed = true;
                } else {
                    BluetoothAdvertiseAllowed = false;
                    BlueToothAllowed = false;
                }
            } else {
                BluetoothAdvertiseAllowed = true;
                BlueToothAllowed = true;
            }
        }

        /// <summary>
        /// Sets LocationAllowed, and when BLE is true continues with the Bluetooth and notification
        /// requests, but only once location is granted.
        /// </summary>
        public async Task RequestLocationPermissionAsync(bool BLE = false) {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

            if (status != PermissionStatus.Granted) {
                var result = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                if (result == PermissionStatus.Granted) {
                    LocationAllowed = true;

                    if (BLE == true) {
                        await RequestBluetoothPermissionAsync();
                    }
                } else {
                    LocationAllowed = false;
                }
            } else {
                LocationAllowed = true;

                if (BLE == true) {
                    await RequestBluetoothPermissionAsync();
                }
            }
        }

        /// <summary>
        /// Result of InitBleBeacon: Supported mirrors BluetoothAdvertiseAllowed, and Status mirrors
        /// the cached EnableBleBeacon setting.
        /// </summary>
        public class BLERet {
            public bool Supported { get; set; }
            public bool Status { get; set; }
        }

        /// <summary>
        /// The TOTP secret comes from the selected BLE device, or is empty when the selection is 0.
        /// If the selected device is missing, the exception is swallowed and the previous secret
        /// stays. The Android beacon service is stopped first and restarted after 250 ms when the
        /// beacon is enabled and there is a UUID, a secret or a selected device. Errors from the
        /// service calls are swallowed.
        /// </summary>
        public async Task<BLERet> InitBleBeacon() {
            bool Activate = App.Instance.Api.Cache.EnableBleBeacon;

            var BLESett = App.Instance.Api.Cache.LastBLESettings;

            BLERet r = new BLERet();
            r.Status = Activate;

            if (Activate == true) {
                await this.RequestLocationPermissionAsync(true);
            }

            try {
                if (BLESett.LastBLEDevSelected != 0) {
                    BLESett.TOTPSecret = BLESett.BLEDevice.Find(x => x.AssetID == BLESett.LastBLEDevSelected).TOTPKey;
                } else {
                    BLESett.TOTPSecret = "";
                }
            } catch { }

            try {
                var foregroundServiceIntent = new Android.Content.Intent(Android.App.Application.Context, typeof(TeltaBex.Platforms.Droid.BeaconForegroundService));
                Android.App.Application.Context.StopService(foregroundServiceIntent);
            } catch { }


            if (Activate == true && BLESett != null) {
                if ((!string.IsNullOrEmpty(BLESett.UUID)) || (!string.IsNullOrEmpty(BLESett.TOTPSecret)) || (BLESett.BLEDevice.Count > 0 && BLESett.LastBLEDevSelected != 0)) {
                    if (ApiAccess.BluetoothAdvertiseAllowed == false) {
                        // The toast is not awaited, and the service start below goes ahead even
                        // when advertising is not allowed.
                        App.MakeToast("BLE not supported or enabled");
                    }

                    await Task.Delay(250);

                    try {
                        var foregroundServiceIntent = new Android.Content.Intent(Android.App.Application.Context, typeof(TeltaBex.Platforms.Droid.BeaconForegroundService));
                        Android.App.Application.Context.StartForegroundService(foregroundServiceIntent);
                    } catch { }

                }
            }


            if (ApiAccess.BluetoothAdvertiseAllowed) {
                r.Supported = true;
            } else {
                r.Supported = false;
            }
            return r;
        }

        #endregion

        /// <summary>
        /// Downloads the generated report's bytes from the panel URL using the session GUID.
        /// Returns null when the report is missing, unsuccessful or has no GUID, or when the
        /// download fails.
        /// </summary>
        public async Task<Byte[]> GetReport(ReportResult Report) {
            HttpClient? lRequest = new();
            byte[]? lResult = null;

            try {
                if(Report != null) {
                    if (Report.Success && !string.IsNullOrEmpty(Report.ReportGUID)) {

                        lRequest.BaseAddress = await GetPanelUrl();
                        string URL = "Report?ReportGuid=" + Report.ReportGUID + "&Download=False&GUID=" + mLogin.mSessionGUID;
                        LogCall(URL, true, lRequest.BaseAddress.ToString());
                        var response = await lRequest.GetAsync(URL);
                        if(response.IsSuccessStatusCode) {
                            lResult = await response.Content.ReadAsByteArrayAsync();
                        }
                    }
                }
            } catch (Exception) {
            }

            return lResult;
        }

    }

}
