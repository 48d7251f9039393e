using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Stream = System.IO.Stream;
using System.Globalization;
using System.Security.Cryptography;
using static System.Net.Mime.MediaTypeNames;
using System.ComponentModel;
using System.Reflection;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;


#if ANDROID
using Android.Graphics;
#elif IOS
using UIKit;
#elif MACCATALYST
using AppKit;
using CoreGraphics;
using Foundation;
using ImageIO;
using UniformTypeIdentifiers;
using NativeRepresentation = AppKit.NSImage;
#endif

namespace TeltaBex
{
    public class CMDevice : ObservableObject, INotifyPropertyChanged
    {
        protected new void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        }
        public event PropertyChangedEventHandler PropertyChanged;
        public event IconChangedHandler IconChanged;
        public event PositionChangedHandler PositionChanged;
        public event MotionAlarmChangedHandler MotionAlarmChanged;
        public PositionChangedHandler AuxDataChanged;

        public List<Int32> mSlaveDevices { get; set; } = new List<Int32>();
       
        private String mSubscriptionExpiration = "";

        public CMDevice()
        {
            this.IsVisible = true;
        }

        private String mStatusText { get; set; }
        public Int32 dbID { get; set; }
        public String UID { get; set; }
        public Int32 Language { get; set; }
        private Int32 mSpeedKPH;
        public Int32 SpeedKPH
        {
            get
            {
                return mSpeedKPH;
            }
            set
            {
                mSpeedKPH = value;

                if (App.Instance.Api.SpeedUnits == "kph")
                    mSpeedStr = mSpeedKPH.ToString() + "kph";
                else
                    mSpeedStr = ((Int32)(Math.Round(SpeedKPH * 0.621371192))).ToString() + "mph";

                OnPropertyChanged("SpeedKPH");
                OnPropertyChanged("SpeedStr");
            }
        }
        private String mLastCommandText;
        public String LastCommandText
        {
            get
            {
                return mLastCommandText;
            }
            set
            {
                if (mLastCommandText != value)
                {
                    mLastCommandText = value;
                    OnPropertyChanged("LastCommandText");
                }
            }
        }
        private Int32 mHeading;
        public Int32 Heading
        {
            get
            {
                return mHeading;
            }
            set
            {
                mHeading = value;
                if ((mHeading >= 0) && (mHeading < 22.5))
                    mHeadingString = "N";
                else if (mHeading < 67.5)
                    mHeadingString = "NE";
                else if (mHeading < 112.5)
                    mHeadingString = "E";
                else if (mHeading < 157.5)
                    mHeadingString = "SE";
                else if (mHeading < 202.5)
                    mHeadingString = "S";
                else if (mHeading < 247.5)
                    mHeadingString = "SW";
                else if (mHeading < 292.5)
                    mHeadingString = "W";
                else if (mHeading < 337.5)
                    mHeadingString = "NW";
                else if (mHeading < 360)
                    mHeadingString = "N";
                else
                    mHeadingString = "N/A";

                OnPropertyChanged("Heading");
                OnPropertyChanged("HeadingStr");
                OnPropertyChanged("HeadingString");
            }
        }
        protected String mHeadingString;
        public String HeadingString
        {
            get
            {
                return mHeadingString;
            }
            set
            {
                if (mHeadingString != value)
                {
                    mHeadingString = value;
                    OnPropertyChanged("HeadingString");
                }
            }
        }
        private String mName;
        public String Name
        {
            get
            {
                return mName;
            }
            set
            {
                if (mName != value)
                {
                    mName = value;
                    OnPropertyChanged("Name");
                }
            }
        }
        public CMMarker Marker { get; set; }
        private DeviceStatus mStatus;
        public DeviceStatus Status
        {
            get
            {
                return mStatus;
            }
            set
            {
                if (mStatus != value)
                {
                    mStatus = value;
                    OnPropertyChanged("StatusColor");
                }
            }
        }
        public TeltaBex.Motion MotionStatus { get; set; }
        public TeltaBex.DeviceTypes DeviceType { get; set; }
        private string mStatusColor;
        public string StatusColor
        {
            get
            {
                return mStatusColor;
            }
            set
            {
                if (mStatusColor != value)
                {
                    mStatusColor = value;
                    OnPropertyChanged("StatusColor");
                    OnPropertyChanged("StatusImageSource");
                }
            }
        }
        public string StatusText
        {
            get
            {
                return mStatusText;
            }
            set
            {
                if (mStatusText != value)
                {
                    mStatusText = value;
                    OnPropertyChanged("StatusText");
                }
            }
        }
        public String DeviceTypeDesc { get; set; }
        private String mAddress;
        public String Address
        {
            get
            {
                return mAddress;
            }
            set
            {
                if (mAddress != value)
                {
                    mAddress = value;
                    OnPropertyChanged("Address");
                }
            }
        }
        public Boolean ActiveMotionAlarm { get; set; }
        private Double mBatteryLevel;
        public Double BatteryLevel
        {
            get
            {
                return mBatteryLevel;
            }
            set
            {
                if (mBatteryLevel != value)
                {
                    mBatteryLevel = value;
                    OnPropertyChanged("BatteryLevel");
                    OnPropertyChanged("BatteryLevelText");
                    OnPropertyChanged("BatteryIcon");
                    OnPropertyChanged("BatteryIconMap");
                    OnPropertyChanged("ShowBatteryIcon");
                }
            }
        }
        private String mBatteryLevelIconText { get; set; }
        public String BatteryLevelIconText
        {
            get
            {
                return mBatteryLevelIconText;
            }
            set
            {
                if (value == null)
                    mBatteryLevelIconText = "";
                if (mBatteryLevelIconText != value)
                {
                    mBatteryLevelIconText = value;
                    OnPropertyChanged("BatteryLevelIconText");
                }
            }
        }
        private String mBatteryLevelIconColor { get; set; }
        public String BatteryLevelIconColor
        {
            get
            {
                return mBatteryLevelIconColor;
            }
            set
            {
                if (value == null)
                    mBatteryLevelIconColor = "";
                if (mBatteryLevelIconColor != value)
                {
                    mBatteryLevelIconColor = value;
                    OnPropertyChanged("BatteryLevelIconColor");
                }
            }
        }
        private String mBatteryLevelText;
        public String BatteryLevelText
        {
            get
            {
                return mBatteryLevelText;
            }
            set
            {
                if (value == null)
                    mBatteryLevelText = "";
                if (mBatteryLevelText != value)
                {
                    mBatteryLevelText = value;
                    OnPropertyChanged("BatteryLevelText");
                }
            }
        }
        public Int32 GPSAccuracy { get; set; }
        private String mGPSAccuracyText;
        public String GPSAccuracyText
        {
            get
            {
                return mGPSAccuracyText;
            }
            set
            {
                if (mGPSAccuracyText != value)
                {
                    mGPSAccuracyText = value;
                    OnPropertyChanged("GPSAccuracyText");
                }
            }
        }
        public bool FlightModeEnabled { get; set; }
        public Boolean EcoModeEnabled { get; set; }
        public Boolean DSTEnabled { get; set; }
        public Double TimeOffset { get; set; }
        public Boolean DevicePanicAlarm { get; set; }
        public Int32 SMSCredits { get; set; }
        public Int32 PositionCredits { get; set; }
        public TeltaBex.SubscriptionType SubType { get; set; }
        public String SubscriptionExpiration
        {
            get
            {
                return mSubscriptionExpiration;
            }
            set
            {
                if (mSubscriptionExpiration != value)
                {
                    mSubscriptionExpiration = value;
                    OnPropertyChanged("SubscriptionExpiration");
                }
            }
        }
        private Double mLowBatteryLevel;
        public Double LowBatteryLevel
        {
            get
            {
                return mLowBatteryLevel;
            }
            set
            {
                if (mLowBatteryLevel != value)
                {
                    mLowBatteryLevel = value;
                    OnPropertyChanged("LowBatteryLevel");
                }
            }
        }
        private Int32 mMaxSpeed;
        public Int32 MaxSpeed
        {
            get
            {
                return mMaxSpeed;
            }
            set
            {
                if (mMaxSpeed != value)
                {
                    mMaxSpeed = value;
                    OnPropertyChanged("MaxSpeed");
                }
            }
        }
        public Boolean LowBatteryTrue { get; set; }
        public Boolean ArmEnable { get; set; }
        public String NextWakeTime { get; set; }
        public PacketMode CurrentMode { get; set; }
        public PacketMode PendingMode { get; set; }
        public Boolean AdminEnabled { get; set; }
        public Boolean CommandsEnabled { get; set; }
        public Boolean HistoryEnabled { get; set; }
        public Boolean DeleteHistoryEnabled { get; set; }
        public Int32 TCPComms { get; set; }
        public Int32 Temp { get; set; }
        public Int32 LastCmdIDX { get; set; }
        public Int32 LastCmdSnt { get; set; }
        public Int32 LastCmdDel { get; set; }
        public Int32 LastCmdAck { get; set; }
        public Double PacketTimeOffsetincDST { get; set; }
        private Int32 mAltitude;
        public Int32 Altitude
        {
            get
            {
                return mAltitude;
            }
            set
            {
                if (mAltitude != value)
                {
                    mAltitude = value;
                    OnPropertyChanged("Altitude");
                }
            }
        }
        private Boolean mOnCharge;
        public Boolean OnCharge
        {
            get
            {
                return mOnCharge;
            }
            set
            {
                if (mOnCharge != value)
                {
                    mOnCharge = value;
                    OnPropertyChanged("OnCharge");
                }
            }
        }
        public String CommandPassword { get; set; }
        private String mExpirationStatus;
        public String ExpirationStatus
        {
            get
            {
                return mExpirationStatus;
            }
            set
            {
                if (mExpirationStatus != value)
                {
                    mExpirationStatus = value;
                    OnPropertyChanged("ExpirationStatus");
                }
            }
        }
        private String mExpirationDisplay;
        public String ExpirationDisplay
        {
            get
            {
                return mExpirationDisplay;
            }
            set
            {
                if (mExpirationDisplay != value)
                {
                    mExpirationDisplay = value;
                    OnPropertyChanged("ExpirationDisplay");
                }
            }
        }
        private AlertContacts mAlertContacts;
        public AlertContacts AlertContacts
        {
            get
            {
                return mAlertContacts;
            }
            set
            {
                if (mAlertContacts != value)
                {
                    mAlertContacts = value;
                    OnPropertyChanged("AlertContacts");
                }
            }
        }
        public Boolean FencesEnabled { get; set; }
        public String Notes { get; set; }
        public Boolean AutoArmActive { get; set; }
        public TeltaBex.DeviceTypes PositionSource { get; set; }
        public String DeviceDescription { get; set; }
        public Int32 DeviceModel { get; set; }
        public Int32 SimpleView { get; set; }
        public List<Commands> AvailableCommands { get; set; }
        public int AlertsView { get; set; }
        public int AlertsCount { get; set; }
        public string ContactPlaceHolder { get; set; }
        private String mIntervalString;
        public String IntervalString
        {
            get
            {
                return mIntervalString;
            }
            set
            {
                if (mIntervalString != value)
                {
                    mIntervalString = value;
                    OnPropertyChanged("IntervalString");
                }
            }
        }
        public string mDriver { get; set; }
        public string Driver
        {
            get
            {
                return mDriver;
            }
            set
            {
                if (mDriver != value)
                {
                    mDriver = value;
                    OnPropertyChanged("Driver");
                }
            }
        }
        public Double Odometer { get; set; }
        public Boolean ShowTachoSerialCheck { get; set; }
        private Int32 mStartAlert { get; set; }
        public Int32 StartAlert
        {
            get
            {
                return mStartAlert;
            }
            set
            {
                if (mStartAlert != value)
                {
                    mStartAlert = value;
                    OnPropertyChanged("MotionAlarmEnabled");
                    if (MotionAlarmChanged != null)
                        MotionAlarmChanged(this);
                }
            }
        }
        public List<Int32> SlaveDevices
        {
            get
            {
                return mSlaveDevices;
            }
            set
            {
                if (mSlaveDevices != value)
                {
                    mSlaveDevices = value;
                    OnPropertyChanged("SlaveDevices");
                }
            }
        }

        public SystemAssetSettings mSysAssetSettings { get; set; }
        public SystemAssetSettings SysAssetSettings
        {
            get
            {
                return mSysAssetSettings;
            }
            set
            {
                if (mSysAssetSettings != value)
                {
                    mSysAssetSettings = value;
                    OnPropertyChanged("SysAssetSettings");
                }
            }
        }
        public Int32 Accounts_Master { get; set; }
        public Boolean isCamera { get; set; }
        public Double Lat { get; set; }
        public ObservableCollection<AuxDataModel> FilteredAuxDataInfo
        {
            get
            {
                return new ObservableCollection<AuxDataModel>(AuxDataInfo.Where(item => item.Show));
            }
        }
        public ObservableCollection<AuxDataModel> mAuxDataInfo { get; set; }
        public ObservableCollection<AuxDataModel> AuxDataInfo
        {
            get
            {
                return mAuxDataInfo;
            }
            set
            {
                mAuxDataInfo = value;
                OnPropertyChanged("AuxDataInfo");
            }
        }
        private bool mMotionAlarmEnabled;
        public bool MotionAlarmEnabled
        {
            get
            {
                return mMotionAlarmEnabled;
            }
            set
            {
                if (mMotionAlarmEnabled != value)
                {
                    mMotionAlarmEnabled = value;
                    OnPropertyChanged("MotionAlarmEnabled");
                    if (MotionAlarmChanged != null)
                        MotionAlarmChanged(this);
                }
            }
        }
        private string mLatLonText;
        public string LatLonText
        {
            get { return mLatLonText; }
            set
            {
                if (mLatLonText != value)
                {
                    mLatLonText = value;
                    OnPropertyChanged("LatLonText");
                    if (PositionChanged != null)
                        PositionChanged(this);
                }
            }
        }
        public int? ConnectionStatus { get; set; }
        private bool mBLETOTPTagFound;
        public bool BLETOTPTagFound
        {
            get
            {
                return mBLETOTPTagFound;
            }
            set
            {
                if (mBLETOTPTagFound != value)
                {
                    mBLETOTPTagFound = value;
                    OnPropertyChanged("BLETOTPTagFound");
                }
            }
        }
        private bool mDeviceConnected;
        public bool DeviceConnected
        {
            get
            {
                return mDeviceConnected;
            }
            set
            {
                if (mDeviceConnected != value)
                {
                    mDeviceConnected = value;
                    OnPropertyChanged("DeviceConnected");
                }
            }
        }


        public void Move(double Latitude, double Longitude)
        {
            if ((Lat != Latitude) || (Lon != Longitude))
            {
                Lat = Latitude;
                Lon = Longitude;
                if (PositionChanged != null)
                    PositionChanged(this);
            }
        }

        public SpeedUnits? SpeedUnits
        {
            get;
            set;
        }
        public DisanceUnits? DistanceUnits
        {
            get;
            set;
        }
        public Double Lon { get; set; }

        public string IconLocationListV2 { get; set; }
        private string mListImageName;
        private string mMapImageName;
        private string mStatusIcon;

        protected string mIconLocationList;
        public string IconLocationList
        {
            get
            {
                return mIconLocationList;
            }
            set
            {
                if (mIconLocationList != value)
                {
                    mIconLocationList = value;
                    if (IconChanged != null)
                        IconChanged(this);
                    OnPropertyChanged("IconLocationList");
                    OnPropertyChanged("ListImageSource");
                }
            }
        }
        private String mLastCommTime;
        public String LastCommTime
        {
            get
            {
                return mLastCommTime;
            }
            set
            {
                if (mLastCommTime != value)
                {
                    mLastCommTime = value;
                    OnPropertyChanged("LastCommTime");
                }
            }
        }
        private String mLastGPSFix;
        public String LastGPSFix
        {
            get
            {
                return mLastGPSFix;
            }
            set
            {
                if (mLastGPSFix != value)
                {
                    mLastGPSFix = value;
                    OnPropertyChanged("LastGPSFix");
                    OnPropertyChanged("LastGPSFixTimeString");
                    OnPropertyChanged("LastGPSFixTimeStringFull");
                }
            }
        }
        private async Task LoadMapImageFromUrl(int DeviceIcon, String URL)
        {           
            mMapImage = await App.Instance.Api.GetImage(DeviceIcon.ToString(), URL);
            if(mMapImage != null)
            {
                if (IconChanged != null)
                    IconChanged(this);
            }
            
        }
        public int DeviceIcon
        { get; set; }
        private async void UpdateMapImage()
        {
            if (UseServerForMapIcon)
            {
                await LoadMapImageFromUrl(-99999,IconLocationMap);
            }
            else
            {
                mMapImage = await LoadEmbeddedImageAsync("deviceicons", IconLocationListBase);
                if (mMapImage == null)
                    await LoadMapImageFromUrl(DeviceIcon,IconLocationMap);
                if (IconChanged != null)
                    IconChanged(this);
                
            }


        }
        private byte[] mMapImage { get; set; }
        public byte[] MapImage
        {
            get
            {
                return mMapImage;
            }
            set {  mMapImage = value; }
        }
        protected ImageSource mMapImageSource { get; set; }
        public ImageSource MapImageSource
        {
            get
            {
                return mMapImageSource;
            }
            set
            {
                if (mMapImageSource != value) { 
                    mMapImageSource = value;
                    OnPropertyChanged("MapImageSource");
                    if (IconChanged != null)
                        IconChanged(this);
                }
            }
        }
        public string ImageAPI { get; set; }

        private async Task<byte[]> LoadEmbeddedImageAsync(string SubFolder, String Icon)
        {
            try
            {
                Stream stream = System.Reflection.Assembly.GetExecutingAssembly().
                        GetManifestResourceStream("TeltaBex.Resources.Images." + SubFolder.ToLower() + "." + Icon);
                if (stream != null)
                {
                    var ba = new byte[stream.Length];
                    stream.Read(ba, 0, ba.Length);
                    return ba;
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }
        public String IconLocationListBase
        {
            get
            {
                return mListImageName;
            }
            set
            {
                try
                {
                    if (mListImageName != value)
                    {
                        mListImageName = value;
                    }
                }
                catch (Exception ex)
                {

                }

            }
        }

        public string IconLocationMapV2 { get; set; }
        private string mIconLocationMap;
        public string IconLocationMap
        {
            get
            {
                return mIconLocationMap;
            }
            set
            {
                if (mIconLocationMap != value)
                {
                    mIconLocationMap = value;
                    if (IconChanged != null)
                        IconChanged(this);
                    OnPropertyChanged("IconLocationMap");
                }
            }
        }
        protected Boolean mUseServerForMapIcon;
        public Boolean UseServerForMapIcon
        {
            get
            {
                return mUseServerForMapIcon;
            }
            set
            {
                if (mUseServerForMapIcon != value)
                {
                    mUseServerForMapIcon = value;
                    OnPropertyChanged("UseServerForMapIcon");
                    if (IconChanged != null)
                        IconChanged(this);
                }
            }
        }
        public string StatusIcon
        {
            get
            {
                return mStatusIcon;
            }
            set
            {
                if (mStatusIcon != value)
                {
                    mStatusIcon = value;
                }
            }
        }

        protected string mStatusIconBase;
        public string StatusIconBase
        {
            get
            {
                return mStatusIconBase;
            }
            set
            {
                try
                {
                    if (mStatusIconBase != value)
                    {
                        mStatusIconBase = value;
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
        async void GetCustomIcon(String IconUrl)
        {
            
        }
        protected ImageSource mListImageSource { get; set;}
        public ImageSource ListImageSource
        {
            get
            {
                return mListImageSource;
            }
            set
            {
                if (mListImageSource != value)
                {
                    mListImageSource = value;
                    OnPropertyChanged("ListImageSource");
                }
            }
        }
        protected ImageSource mStatusImageSource { get; set; }
        public ImageSource StatusImageSource
        {
            get
            {
                return mStatusImageSource;
            }
            set
            {
                if (mStatusImageSource != value)
                {
                    mStatusImageSource = value;
                    OnPropertyChanged("StatusImageSource");
                }
            }
        }
        public String IconLocationMapBase
        {
            get
            {
                return mMapImageName;
            }
            set
            {
                try
                {
                    if (mMapImageName != value)
                    {
                        mMapImageName = value;
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
        public String BackgroundColor
        {
            get
            {
                if (String.IsNullOrEmpty(ExpirationDisplay))
                    return "#000000";
                else if (ExpirationDisplay != "#5CB85C")
                    return ExpirationDisplay;
                else
                    return "#000000";
            }
        }
        public Boolean IsVisible { get; set; }

        public Boolean ShowBatteryIcon
        {
            get
            {
                return !String.IsNullOrEmpty(BatteryLevelText);
            }
        }

        private TeltaBex.PositionTypes mPositionType;
        public TeltaBex.PositionTypes PositionType
        {
            get
            {
                return mPositionType;
            }
            set
            {
                if (mPositionType != value)
                {
                    mPositionType = value;
                    OnPropertyChanged("AccuracyStr");
                }
            }
        }
        private Int32 mAccuracy;
        public Int32 PositionAccuracy
        {
            get
            {
                return mAccuracy;
            }
            set
            {
                if (mAccuracy != value)
                {
                    mAccuracy = value;
                    if (PositionChanged != null)
                        PositionChanged(this);
                    OnPropertyChanged("AccuracyStr");
                }
            }
        }
        protected String mAccuracyStr;
        public String AccuracyStr
        {
            get
            {
                switch (PositionType)
                {
                    case TeltaBex.PositionTypes.GPS:
                        mAccuracyStr = "    GPS ";
                        break;
                    case TeltaBex.PositionTypes.GSM:
                        mAccuracyStr = "     GSM ";
                        break;
                    case TeltaBex.PositionTypes.Triangulated:
                        mAccuracyStr = "     LBS ";
                        break;
                    case TeltaBex.PositionTypes.Wifi:
                        mAccuracyStr = "     Wifi ";
                        break;
                    case TeltaBex.PositionTypes.Bluetooth:
                        mAccuracyStr = "     BT ";
                        break;
                    case TeltaBex.PositionTypes.HybridWiFiGSM:
                        mAccuracyStr = "     GSM/Wifi ";
                        break;
                    default:
                        mAccuracyStr = "    GPS ";
                        break;

                }
                mAccuracyStr = mAccuracyStr + PositionAccuracy.ToString() + "m";
                return mAccuracyStr;
            }
        }
        protected String mSpeedStr;

        public String SpeedStr
        {
            get
            {
                return mSpeedStr;
            }
        }
        public Boolean IsArmEnabled
        {
            get
            {
                return ArmEnable && MotionAlarmEnabled;
            }
            set
            {
                if (ArmEnable)
                    MotionAlarmEnabled = value;
            }
        }
        private String mLastCommTimeString { get; set; }
        public String LastCommTimeString
        {
            get
            {
                return mLastCommTimeString;
            }
            set
            {
                mLastCommTimeString = value;
                OnPropertyChanged("LastCommTimeString");
            }
        }
        private String mLastCommTimeStringFull { get; set; }
        public String LastCommTimeStringFull
        {
            get
            {
                return mLastCommTimeStringFull;
            }
            set
            {
                mLastCommTimeStringFull = value;
                OnPropertyChanged("LastCommTimeStringFull");
            }
        }
        public String LastGPSFixTimeStringFull
        {
            get
            {
                DateTime dt = new DateTime();
                DateTime.TryParseExact(LastGPSFix, "yyyy-MM-dd HH:mm:ss", null, DateTimeStyles.None, out dt);
                return dt.ToString(App.Instance.Api.DateTimeFormat) + (!String.IsNullOrEmpty(LastGPSDiff) ? (" (" + LastGPSDiff + ")") : "");
            }
        }
        public String LastGPSFixTimeString
        {
            get
            {

                DateTime dt = new DateTime();
                DateTime.TryParseExact(LastGPSFix, "yyyy-MM-dd HH:mm:ss", null, DateTimeStyles.None, out dt);
                return dt.ToString(App.Instance.Api.DateTimeFormat);
            }
        }

        public String mLastCommDiff { get; set; }
        public String LastCommDiff
        {
            get
            {
                return mLastCommDiff;
            }
            set
            {
                if (!String.IsNullOrEmpty(value))
                    mLastCommDiff = value;
                OnPropertyChanged("LastCommDiff");
            }
        }


        public String mLastCommTimeUTC { get; set; }
        public String LastCommTimeUTC
        {
            get
            {
                return mLastCommTimeUTC;
            }
            set
            {
                if (!String.IsNullOrEmpty(value))
                    mLastCommTimeUTC = value;
                OnPropertyChanged("LastCommDiff");
                OnPropertyChanged("LastCommTimeUTC");
            }
        }

        public String mLastGPSDiff { get; set; }
        public String LastGPSDiff
        {
            get
            {
                return mLastGPSDiff;
            }
            set
            {
                mLastGPSDiff = value;
                OnPropertyChanged("LastGPSDiff");
            }
        }
        public async Task<Boolean> UpdateDevice(CMDevice Device, Boolean ForceUpdate, Boolean UseServerIcon)
        {
            try
            {
                Address = Device.Address;
                LatLonText = Device.Lat.ToString("N6") + ", " + Device.Lon.ToString("N6");
                LastCommTime = Device.LastCommTime;
                Move(Device.Lat, Device.Lon);
                BLETOTPTagFound = Device.BLETOTPTagFound;
                if (Device.ConnectionStatus != null)
                {
                    if (Device.ConnectionStatus.Value == 1)
                        DeviceConnected = true;
                    else
                        DeviceConnected = false;
                }
                else
                    DeviceConnected = false;

                LastCommTimeUTC = Device.LastCommTimeUTC;
                if(!String.IsNullOrEmpty(LastCommTimeUTC))
                {
                    DateTime dt = new DateTime();
                    DateTime.TryParseExact(LastCommTimeUTC, "yyyy-MM-dd HH:mm:ss", null, DateTimeStyles.None, out dt);
                    LastCommDiff = ApiAccess.GetTimeDifferenceString(dt, DateTime.UtcNow);
                }
                DateTime dt1 = new DateTime();
                DateTime.TryParseExact(LastCommTime, "yyyy-MM-dd HH:mm:ss", null, DateTimeStyles.None, out dt1);
                LastCommTimeString = dt1.ToString(App.Instance.Api.DateTimeFormat);
                LastCommTimeStringFull = LastCommTimeString + (!String.IsNullOrEmpty(LastCommDiff) ? (" (" + LastCommDiff + ")") : "");
                LastGPSDiff = Device.LastGPSDiff;
                LastGPSFix = Device.LastGPSFix;
                StatusText = Device.StatusText;
                GPSAccuracyText = Device.GPSAccuracyText;
                BatteryLevelIconColor = Device.BatteryLevelIconColor;
                BatteryLevelIconText = Device.BatteryLevelIconText;
                BatteryLevelText = Device.BatteryLevelText;
                BatteryLevel = Device.BatteryLevel;
                GPSAccuracy = Device.GPSAccuracy;
                LastCommandText = Device.LastCommandText;
                SpeedKPH = Device.SpeedKPH;
                PositionType = Device.PositionType;
                PositionAccuracy = Device.PositionAccuracy;
                ShowTachoSerialCheck = Device.ShowTachoSerialCheck;
                Name = Device.Name;
                AlertContacts = Device.AlertContacts;
                MaxSpeed = Device.MaxSpeed;
                LowBatteryLevel = Device.LowBatteryLevel;
                IntervalString = Device.IntervalString;
                StartAlert = Device.StartAlert;
                Heading = Device.Heading;
                StatusColor = Device.StatusColor;
                SysAssetSettings = Device.SysAssetSettings;
                SlaveDevices = Device.SlaveDevices;
                DSTEnabled = Device.DSTEnabled;
                TimeOffset = Device.TimeOffset;
                SubscriptionExpiration = Device.SubscriptionExpiration;
                ExpirationDisplay = Device.ExpirationDisplay;
                OnCharge = Device.OnCharge;
                Status = Device.Status;
                Notes = Device.Notes;
                this.UseServerForMapIcon = UseServerIcon;
                Driver = Device.Driver;
                DeviceIcon = Device.DeviceIcon;
                if (!String.IsNullOrEmpty(Device.IconLocationListV2))                
                        Device.IconLocationList = Device.IconLocationListV2;
                
                if (!String.IsNullOrEmpty(Device.IconLocationMapV2))                
                        Device.IconLocationMap = Device.IconLocationMapV2;
                
                if ((IconLocationList != Device.IconLocationList) || (ForceUpdate))
                {
                    IconLocationList = Device.IconLocationList;
                }
                if ((IconLocationListBase != Device.IconLocationListBase) || (ForceUpdate))
                {
                    IconLocationListBase = Device.IconLocationListBase;
                    var ImageBytes = await LoadEmbeddedImageAsync("deviceicons", IconLocationListBase);
                    if (ImageBytes == null)
                        ImageBytes = await App.Instance.Api.GetImage(DeviceIcon.ToString(), IconLocationList);
                    if (ImageBytes != null)
                        ListImageSource = ImageSource.FromStream(() => { return new MemoryStream(ImageBytes); });
                }
                if ((StatusIcon != Device.StatusIcon) || (ForceUpdate))
                {
                    StatusIcon = Device.StatusIcon;
                }

                if ((StatusIconBase != Device.StatusIconBase) || (ForceUpdate))
                {
                    StatusIconBase = Device.StatusIconBase;
                    var ImageBytes = await LoadEmbeddedImageAsync("trail", StatusIconBase);
                    if (ImageBytes == null)
                        ImageBytes = await App.Instance.Api.GetImage("trail", StatusIcon);                        
                    if (ImageBytes != null)
                        StatusImageSource = ImageSource.FromStream(() => { 
                            return new MemoryStream(ImageBytes); 
                        });
                }

                if ((IconLocationMapBase != Device.IconLocationMapBase) || (ForceUpdate))
                {
                    IconLocationMapBase = Device.IconLocationMapBase;
                }

                if ((IconLocationMap != Device.IconLocationMap) || (ForceUpdate))
                {
                    IconLocationMap = Device.IconLocationMap;
                    UpdateMapImage();
                }
                if ((MotionAlarmEnabled != Device.MotionAlarmEnabled) || (ForceUpdate))
                {
                    MotionAlarmEnabled = Device.MotionAlarmEnabled;
                }
                
                    try
                    {
                        for (int i = 0; i < AuxDataInfo.Count; i++)
                        {
                            AuxDataInfo[i].Show = false;
                        }
                        for (int i = 0; i < Device.AuxDataInfo.Count; i++)
                        {
                            if (AuxDataInfo.Count < i + 1)
                                AuxDataInfo.Add(new AuxDataModel());

                            AuxDataInfo[i].Show = true;

                            AuxDataInfo[i].Qc = Device.AuxDataInfo[i].Qc;
                            AuxDataInfo[i].QcText = Device.AuxDataInfo[i].QcText;
                            AuxDataInfo[i].Text = Device.AuxDataInfo[i].Text;
                            AuxDataInfo[i].QcText2 = Device.AuxDataInfo[i].QcText2;
                            AuxDataInfo[i].ImageText = Device.AuxDataInfo[i].ImageText;
                            AuxDataInfo[i].Image = Device.AuxDataInfo[i].Image;
                            AuxDataInfo[i].ImageColor = Device.AuxDataInfo[i].ImageColor;
                            AuxDataInfo[i].ImageText = Device.AuxDataInfo[i].ImageText;
                        }
                        if ((App.Instance.Api.SelectedDevice != null) &&
                            (App.Instance.Api.SelectedDevice.dbID == dbID))
                        {

                            UpdateList();
                        }                    
                    }
                    catch(Exception ex)
                    {
                        ex.ToString();
                    }
                
                return true;
            }
            catch (Exception ex)
            {
                App.Instance.Api.ErrorHandler(ex.Message + " occurred while updating device", LogItemTypeEnum.General);
            }
            return false;
        }

        public void UpdateList()
        {
            OnPropertyChanged("FilteredAuxDataInfo");
            Device.BeginInvokeOnMainThread(() =>
            {
                App.AuxScroll.ForceLayout();

                int RowCount = App.Instance.Api.SelectedDevice.FilteredAuxDataInfo.Count;
                if (RowCount <= 2)
                    App.AuxScroll.HeightRequest = 73;
                else if (RowCount <= 4)
                    App.AuxScroll.HeightRequest = 115;
                else if (RowCount <= 6)
                    App.AuxScroll.HeightRequest = 157;
                else if (RowCount <= 8)
                    App.AuxScroll.HeightRequest = 199;
                else if (RowCount <= 10)
                    App.AuxScroll.HeightRequest = 241;
                else if (RowCount <= 12)
                    App.AuxScroll.HeightRequest = 283;
                else
                    App.AuxScroll.HeightRequest = 325;
            });
        }
        public Data[] History { get; set; }
        public DayOverview[] Journeys { get; set; }
        public List<Int32> Groups { get; set; }
           
        public override string ToString() => Name;

    }
}
