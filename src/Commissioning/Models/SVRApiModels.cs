using System;

namespace Commissioning.Models
{
    public class AlertPlatformGetAlertResponse
    {
        public string AlertTime { get; set; }
        public string reason { get; set; }
        public string reference { get; set; }
        public string CRNAuthorityName { get; set; }
        public string CRNAuthorityReference { get; set; }
        public ControlRoomInfo controlRoomInfo { get; set; }
    }

    /// <summary>
    /// The control room that handles the alarm, as the customer may contact it.
    /// </summary>
    public class ControlRoomInfo
    {
        public string PublicName { get; set; }
        public string PublicPhone { get; set; }
        public string PublicEmail { get; set; }
    }

    /// <summary>
    /// How long SVR alarms of a device are suspended for, and until when (UTC).
    /// </summary>
    public class SVRSuspend
    {
        public int AssetID { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public string UTCTime { get; set; }
    }

    public class Address
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
        public string PostCode { get; set; }
    }

    public class SVRSignatureModel
    {
        public string Base64 { get; set; }
    }

    /// <summary>
    /// The device's readings while the SVR test runs.
    /// </summary>
    public class SVRTestCurrentStatus
    {
        public string Time { get; set; }
        public int InternalBattery { get; set; }
        public double Voltage { get; set; }
        public bool IgnOn { get; set; }
        public bool GPSOK { get; set; }
    }

    /// <summary>
    /// One check of the SVR test.
    /// </summary>
    public class SVRTestObj
    {
        public SVRTests tType { get; set; }
        public string Desc { get; set; }
        public bool Completed { get; set; }
    }

    public class SVRAvailableTypes
    {
        public int RowID { get; set; }
        public SVRTypes ReqType { get; set; }
        public string ReqDesc { get; set; }

        public override string ToString()
        {
            return ReqDesc;
        }
    }

    public class SVREngineerSearch
    {
        public string GUID { get; set; }
    }
}
