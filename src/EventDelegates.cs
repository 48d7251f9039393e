/*
 * Declares delegate signatures for callbacks carrying devices, markers, fences, history, routes,
 * users, and stream or setting changes, along with the numeric code sets they use. Every enum here
 * is int-backed. A member with an explicit number keeps it, and each unnumbered member takes the
 * previous value plus one, starting at 0. Nothing here holds state or runs code.
 */
namespace TeltaBex;

public delegate void DebugMessageHandler(string Message);
public delegate void FenceSelectedHandler(Fence Fence);
public delegate void FlagSwitchHandler(bool Flag);
public delegate void FencesUpdatedHandler(List<Fence> Fences);
public delegate void HistoryUpdatedHandler(List<Data> History);
public delegate void IconChangedHandler(CMDevice Device);
public delegate void MapFeaturesHandler(bool ShowTraffic, bool StartStopOnly);
public delegate void MarkerMovedHandler(CMMarker Marker);
public delegate void MarkerUpdatedHandler(CMMarker Marker);
public delegate void MotionAlarmChangedHandler(CMDevice Device);
public delegate void OtherUsersHandler(List<AppUSerLocations> Users);
public delegate void PositionChangedHandler(CMDevice Device);
public delegate void RouteUpdatedHandler(List<Location> Route);
/// <summary>
/// Setting is nullable, so handlers must accept a null setting alongside any Mode value.
/// </summary>
public delegate void SettingChangedHandler(int Mode, BaseModel? Setting);
/// <summary>
/// StreamFinished defaults to false, so a direct invocation may pass only the channel.
/// </summary>
public delegate void StreamAvailableHandler(int Channel, bool StreamFinished = false);
public delegate void StreamStatusChangedHandler(int Status);

/// <summary>
/// Codes are not in numeric order: Heartbeat is 77, placed between 6 and 11. The 300 to 319 block
/// matches the decimal values of MessageType's 0x12C to 0x13F members, except that 318 is absent
/// here.
/// </summary>
public enum EventNumbers
{
	IgnitionChange = 1,
	TrackingMessage = 2,
	JourneyTrigger = 3,
	TowEvent = 4,
	CustomMessage = 5,
	MovementChange = 6,
	Heartbeat = 77,
	Input1On = 11,
	Input1Off = 12,
	Input2On = 13,
	Input2Off = 14,
	Input3On = 15,
	Input3Off = 16,
	Input4On = 17,
	Input4Off = 18,
	Input5On = 19,
	Input5Off = 20,
	Output1On = 21,
	Output1Off = 22,
	Output2On = 23,
	Output2Off = 24,
	Output3On = 25,
	Output3Off = 26,
	Output4On = 27,
	Output4Off = 28,
	Output5On = 29,
	Output5Off = 30,
	DriverLoginFail = 31,
	DriverLoggedIn = 32,
	DriverLoggedOut = 33,
	MovementStart = 34,
	MovementStop = 35,
	MovementReport = 36,
	HarshRevs = 37,
	PowerUp = 40,
	PowerDown = 41,
	HarshAcceleration = 45,
	HarshBraking = 47,
	HarshCornering = 48,
	Overturn = 49,
	PanicAlarm = 50,
	MobileJamming = 53,
	GPSJamming = 55,
	PluggedIn = 60,
	Unplugged = 61,
	Impact = 63,
	BatteryLow = 74,
	LocateRequested = 76,
	EcoModeUpdate = 78,
	Position = 79,
	LiveTrack = 84,
	FirmwareUpdateComplete = 98,
	ConfigUpdateComplete = 99,
	Start = 100,
	Stop = 101,
	AnalogInput1Change = 111,
	AnalogInput2Change = 112,
	AnalogInput3Change = 113,
	AnalogInput4Change = 114,
	AnalogInput5Change = 115,
	Wakeup = 300,
	Motion = 301,
	FenceBreach = 302,
	Speed = 303,
	Distance = 304,
	Battery = 305,
	Temperature = 306,
	FenceOutside = 307,
	Attention = 308,
	FenceOutsideandMotion = 309,
	Input = 310,
	NoGPS = 311,
	Tilt = 312,
	MotionStop = 313,
	LogFull = 314,
	Home = 315,
	Light = 316,
	Shock = 317,
	InputPower = 319,
	SDCardInserted = 450,
	SDCardRemoved = 451,
	SDCardFull = 452,
	HDDInserted = 453,
	HDDRemoved = 454,
	HDDFull = 455,
	HDDError = 456,
	HDDOK = 457,
	GPSConnected = 461,
	GPSDisconnected = 462,
	Video1Lost = 500,
	Video1OK = 501,
	Video2Lost = 502,
	Video2OK = 503,
	Video3Lost = 504,
	Video3OK = 505,
	Video4Lost = 506,
	Video4OK = 507,
	Video5Lost = 508,
	Video5OK = 509,
	Video6Lost = 510,
	Video6OK = 511,
	Video7Lost = 512,
	Video7OK = 513,
	Video8Lost = 514,
	Video8OK = 515,
	ICCID = 9999
}

public enum FollowEnum
{
	FollowOff,
	FollowOn,
	FollowMe
}

public enum GeoCodeCalcMeasurement
{
	Miles,
	Kilometers
}

public enum Language
{
	English,
	French,
	Spanish,
	Dutch,
	German,
	Italian
}

public enum LogItemTypeEnum
{
	General,
	Devices,
	UserLocations,
	DeviceIcons
}

public enum LogTypeEnum
{
	ErrorLog,
	CallLog
}

/// <summary>
/// Success is the zero member, so a default or unassigned LoginResult value reads as Success.
/// </summary>
public enum LoginResult
{
	Success,
	Invalid,
	Network
}

public enum MapObjSource
{
	Device,
	Fence,
	History,
	OtherUser
}

/// <summary>
/// Values are hex: 0x0A is 10, and 0x12C is 300, which equals EventNumbers.Wakeup. Neither 0x0B nor
/// 0x15 has a member, so casting those numbers gives an unnamed value.
/// </summary>
public enum MessageType
{
	PowerUp = 0x00,
	PowerDown = 0x01,
	OnCharge = 0x02,
	OffCharge = 0x03,
	BatteryLow = 0x04,
	Start = 0x05,
	Stop = 0x06,
	FreeFall = 0x07,
	SOS = 0x08,
	Speed = 0x09,
	MotionAlarm = 0x0A,
	EcoModeUpdate = 0x0C,
	FlightMode = 0x0D,
	ParkMode = 0x0E,
	LBS = 0x0F,
	Unknown=0x10,
	StoreandForwardMode=0x11,
	FlightAndLogMode = 0x12,
	HistoryLog = 0x13,
	GenericAlarm = 0x14,
	Unplugged = 0x16,
	PluggedIn = 0x17,
	Information = 0x18,
	MastLocate = 0x19,
	GSMLevel = 0x1A, 
	BatteryLevel = 0x1B,
	InTransit = 0x1C,	
	Idle = 0x1D,
	HeartBeat = 0x1E,	
	HarshA = 0x1F,
	HarshB = 0x20,
	HarshC = 0x21,
	ICCID = 0x5E,
	Locate = 0x5F,
	CheckIn = 0x60,
	FenceBreach = 0x61,
	Position = 0x63,
	StealthModeUpdate = 0x64,
	IO1ON=0x65,
	IO2ON=0x66,
	IO1OFF=0x67,
	IO2OFF=0x68,
	OUT1ON=0x69,
	OUT1OFF=0x6a,
	IGNON=0x6b,
	IGNOFF=0x6c,
	WifiLocate=0xc7,
	Wakeup = 0x12C,		
	Motion = 0x12D,
	TFenceBreach = 0x12E,
	TSpeed = 0x12F,
	Distance = 0x130,
	Battery = 0x131,
	Temperature = 0x132,
	FenceOutside = 0x133,
	Attention = 0x134,
	FenceOutsideandMotion = 0x135,
	Input = 0x136,
	NoGPS = 0x137,
	Tilt = 0x138,
	MotionStop = 0x139,
	LogFull = 0x13A,
	Home = 0x13B,
	Light = 0x13C,
	Shock = 0x13D,
	/// <summary>
	/// ExternalPowerConnected is 0x13E, or 318, a value EventNumbers does not define.
	/// </summary>
	ExternalPowerConnected = 0x13E,
	InputPower = 0x13F,
	/// <summary>
	/// FenceOut is 0x3E6, or 998. The two members below both take 0x3E7 (999), so both names refer
	/// to the same value.
	/// </summary>
	FenceOut = 0x3e6,
	NothingUseful = 0x3e7,
	FenceIn = 0x3e7
}

/// <summary>
/// Numbering runs in reverse of declaration order, and the zero value, which is the default, is
/// Unknown.
/// </summary>
public enum Motion
{
	Motion = 2,
	Static = 1,
	Unknown = 0
}

public enum OSTypeEnum
{
	Android = 1,
	iOS = 2
}

public enum PacketMode
{
    Unknown,
    Normal,
    StoreandForward,
    EcoMode,
    StealthMode
}

/// <summary>
/// These members are unnumbered, so GPS is 0 and HybridWiFiGSM is 5; inserting a member earlier
/// would shift every later value.
/// </summary>
public enum PositionTypes
{
	GPS, GSM, Triangulated, Wifi, Bluetooth, HybridWiFiGSM
}

/// <summary>
/// None is 0 and Unlock is 6; Message jumps to 999.
/// </summary>
public enum QuickCommand
{
	None,
	BlockEngine,
	UnblockEngine,
	EnableOut1,
	DisableOut1,
	Lock,
	Unlock,
	Message = 999,
}

/// <summary>
/// Miles is 0 and Kilometers is 1, then Knotts is set to 3, leaving 2 without a member.
/// </summary>
public enum SpeedUnits
{
	Miles,
	Kilometers,
	Knotts = 3
}

public enum SubscriptionType
{
	Unlimited = 0,
	LimitedSMS = 1,
	Positions = 2
}

public enum SystemAssetSettings
{
	None,
	isMaster,
	isSlave
}
