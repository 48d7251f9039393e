namespace TeltaBex
{
    public enum DisanceUnits
    {
        Miles,
        Kilometers
    }

    public enum DateFormat
    {
        GB,
        US
    }

    public enum DeviceTypes
    {
    }

    public enum DeviceStatus
    {
    }

    /// <summary>
    /// The brand the app is built for, sent to the server as pType.
    /// </summary>
    public enum ApplicationTypes
    {
        TM,
        Cam
    }
}
