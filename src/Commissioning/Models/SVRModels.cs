/*
 * Declares commissioning code sets and a success callback. Numbering is explicit in places:
 * SVRTypes skips 3, LoneWorker continues from 7 as 8, and SVRStatus jumps to 99.
 */
namespace Commissioning.Models;


public delegate void SuccessEventHandler(bool Success);

public enum HasPaddingEnum
{
    None,
    Left,
    Full
}

public enum SVRPhoto
{
    Front = 1,
    Rear,
    Install
}

public enum SVRStatus
{
	CanApply = 0,
	Active,
	Alarm,
    Expired,
	PendingApproval,
	PendingPayment,	
	NoActiveSetup = 99
}

public enum SVRTests 
{
    IgnitionOn = 1,IgnitionOff,TagDetected,GPSSignal,InputVoltage,BatteryLevel,Tracking
}

public enum SVRTypes
{
	None = 0,
	UKThatchamS7,
	UKThatchamS5,
	LonePerson = 4,
    Test =5 ,UKThatchamS7Battery = 7, LoneWorker , VehMonitorBase , VehMonitorAdvanced
}
