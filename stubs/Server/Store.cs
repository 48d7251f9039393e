/*
 * Holds data parsed from a JSON file and sessions in a lock-guarded dictionary keyed by SessionID;
 * lookups match by that id plus the account id or the GUID, and Changed sends an update message
 * through Notify, by default a no-op, to each account id listed on the device.
 */
using Newtonsoft.Json.Linq;

namespace TeltaBex.Server;

public class Session
{
    public string SessionID { get; set; }
    public string SessionGUID { get; set; }
    public int AccountID { get; set; }
    public string Username { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
}

/// <summary>The server's data: the seed file's accounts and devices, and the open sessions.</summary>
public class Store
{
    private readonly Dictionary<string, Session> mSessions = new();

    public JObject Data { get; private set; }
    public Func<int, string, Task> Notify { get; set; } = (a, m) => Task.CompletedTask;
    public Func<string, string, Task> NotifySession { get; set; } = (s, m) => Task.CompletedTask;

    public static Store Load(string dataFile) => new Store { Data = JObject.Parse(File.ReadAllText(dataFile)) };

    public IEnumerable<JObject> Accounts => Data["Accounts"].Cast<JObject>();
    public IEnumerable<JObject> Devices => Data["Devices"].Cast<JObject>();

    public JObject Account(int accountID) => Accounts.FirstOrDefault(a => (int)a["AccountID"] == accountID);

    /// <summary>The account settings the user logs in with: the account's, with the user's own over them.</summary>
    public JObject SettingsOf(Session session)
    {
        var lAccount = Account(session.AccountID);
        var lSettings = (JObject)lAccount["Account"].DeepClone();
        lSettings.Merge(lAccount["Users"].First(u => (string)u["Username"] == session.Username)["Account"]);
        return lSettings;
    }

    public JObject Device(int dbID) => Devices.FirstOrDefault(d => (int)d["dbID"] == dbID);

    /// <summary>The devices the account may see.</summary>
    public IEnumerable<JObject> DevicesOf(int accountID) =>
        Devices.Where(d => d["Server"]["AccountIDs"].Values<int>().Contains(accountID));

    public Session Open(int accountID, string username)
    {
        var lSession = new Session
        {
            SessionID = Guid.NewGuid().ToString("N")[..12],
            SessionGUID = Guid.NewGuid().ToString(),
            AccountID = accountID,
            Username = username
        };
        lock (mSessions) mSessions[lSession.SessionID] = lSession;
        return lSession;
    }

    /// <summary>The session named by AccountID and SessionID, or null.</summary>
    public Session Find(string accountID, string sessionID)
    {
        lock (mSessions)
        {
            return sessionID != null && mSessions.TryGetValue(sessionID, out var lSession) && lSession.AccountID.ToString() == accountID ? lSession : null;
        }
    }

    /// <summary>The session of a "SessionID|SessionGUID" value, or null.</summary>
    public Session FindByGuid(string guid)
    {
        var lParts = (guid ?? "").Split('|');
        lock (mSessions)
        {
            return lParts.Length == 2 && mSessions.TryGetValue(lParts[0], out var lSession) && lSession.SessionGUID == lParts[1] ? lSession : null;
        }
    }

    public IEnumerable<Session> SessionsOf(int accountID)
    {
        lock (mSessions) return mSessions.Values.Where(s => s.AccountID == accountID).ToList();
    }

    /// <summary>A device's data changed: the account's apps hear of it.</summary>
    public Task Changed(JObject device) =>
        Task.WhenAll(device["Server"]["AccountIDs"].Values<int>().Select(a => Notify(a, new JObject { ["s"] = "update" }.ToString(Newtonsoft.Json.Formatting.None))));
}
