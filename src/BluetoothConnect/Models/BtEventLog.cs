namespace TeltaBex.BluetoothConnect.Models;

/// <summary>
/// Everything sent to and received from a tracker during one Bluetooth session, uploaded to the
/// server when the session ends.
/// </summary>
public class BtEventLog
{
    public BtEventLog(int accountID, string sessionID, string serial)
    {
        AccountID = accountID;
        SessionID = sessionID;
        Serial = serial;
    }

    public int AccountID { get; set; }
    public string SessionID { get; set; }
    public string Serial { get; set; }
    public List<BtEvent> Events { get; set; } = new List<BtEvent>();

    /// <summary>
    /// Events come from the UI thread and the reading loop alike.
    /// </summary>
    public void AddEvent(BtEvent btEvent)
    {
        lock (Events)
        {
            Events.Add(btEvent);
        }
    }
}

public class BtEvent
{
    public BtEvent(DateTime time, Mode mode, string message)
    {
        Time = time;
        Mode = mode;
        Message = message;
    }

    public DateTime Time { get; set; }
    public Mode Mode { get; set; }
    public string Message { get; set; }
}
