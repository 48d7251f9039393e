// Stand-in for the tracking server, its panel and the SVR service: ASP.NET Core on 127.0.0.1,
// seeded from data.json in this folder and kept in memory while it runs. Every answer is computed
// from what the app sends and what is stored.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json.Linq;

namespace TeltaBex.Server;

public partial class TrackingServer
{
    private WebApplication mApp;

    public Store Store { get; }

    /// <summary>The app's server address setting: the mobile API base.</summary>
    public string ApiUrl { get; private set; }

    private TrackingServer(Store store)
    {
        Store = store;
    }

    public static async Task Main(string[] args)
    {
        var lServer = await Start(args.Length > 0 ? int.Parse(args[0]) : 0);
        Console.WriteLine("Server stand-in at " + lServer.ApiUrl);
        await lServer.mApp.WaitForShutdownAsync();
    }

    /// <summary>Starts on 127.0.0.1 (a free port when 0) with the seed data.</summary>
    public static async Task<TrackingServer> Start(int port = 0, string dataFile = null)
    {
        var lServer = new TrackingServer(Store.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
        var lBuilder = WebApplication.CreateSlimBuilder();
        lBuilder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
        lBuilder.Logging.ClearProviders();
        lBuilder.Services.AddSignalR();
        lBuilder.Services.AddSingleton(lServer.Store);
        var lApp = lBuilder.Build();
        lApp.UseWebSockets();
        lApp.MapHub<SignalHub>("/tracking/SignalHub");
        lServer.MapMobileApi(lApp);
        lServer.MapSettings(lApp);
        lServer.MapHistory(lApp);
        lServer.MapCommands(lApp);
        lServer.MapReports(lApp);
        lServer.MapBluetooth(lApp);
        lServer.MapSvr(lApp);
        lServer.mApp = lApp;
        await lApp.StartAsync();
        var lAddress = lApp.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        lServer.ApiUrl = lAddress.TrimEnd('/') + "/MobileAPI/";
        lServer.Store.Notify = (accountID, message) =>
            lApp.Services.GetRequiredService<IHubContext<SignalHub>>().Clients.Group(SignalHub.AccountGroup(accountID)).SendAsync("jsons", message);
        lServer.Store.NotifySession = (sessionID, message) =>
            lApp.Services.GetRequiredService<IHubContext<SignalHub>>().Clients.Group(SignalHub.SessionGroup(sessionID)).SendAsync("jsons", message);
        return lServer;
    }

    public Task Stop() => mApp.StopAsync();

    /// <summary>Tells the app of a session to log out, as the panel does when the user is removed.</summary>
    public Task SendLogout(string sessionID) => Store.NotifySession(sessionID, new JObject { ["s"] = "logout" }.ToString());
}

/// <summary>The panel's hub: the app logs in with its session and hears of changes.</summary>
public class SignalHub : Hub
{
    private readonly Store mStore;

    public SignalHub(Store store)
    {
        mStore = store;
    }

    public static string AccountGroup(int accountID) => "account:" + accountID;
    public static string SessionGroup(string sessionID) => "session:" + sessionID;

    public async Task login(string guid)
    {
        var lSession = mStore.FindByGuid(guid);
        if (lSession == null)
        {
            await Clients.Caller.SendAsync("login", "refused");
            return;
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, AccountGroup(lSession.AccountID));
        await Groups.AddToGroupAsync(Context.ConnectionId, SessionGroup(lSession.SessionID));
        await Clients.Caller.SendAsync("login", "ok");
    }
}
