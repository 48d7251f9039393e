[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeltaBex.Tests;

/// <summary>
/// Each test gets the server stand-in with its seed data and a phone with no stored settings,
/// pointed at it; the app starts as the host starts it.
/// </summary>
public abstract class PhoneTest : IDisposable
{
    protected TrackingServer Server { get; }
    /// <summary>The phone the app runs on now, a restarted one (Phone.Start) included.</summary>
    protected Phone Phone => Phone.Current;
    protected string DataDirectory { get; } = Directory.CreateTempSubdirectory("teltabex-").FullName;

    protected PhoneTest()
    {
        Server = TrackingServer.Start().GetAwaiter().GetResult();
        Phone.Start(DataDirectory, Server.ApiUrl);
    }

    protected ApiAccess Api => App.Instance.Api;

    /// <summary>Logs in on the login page as a user would, and waits for the device list.</summary>
    protected FleetMapPage LogIn(string user = "alice", string password = "alice123", bool remember = false, bool autoLogin = false)
    {
        Phone.WaitForPage<LoginPage>();
        Phone.Type("txtAccount", "demo");
        Phone.Type("txtUsername", user);
        Phone.Type("txtPassword", password);
        Phone.Toggle("chkRememberMe", remember);
        Phone.Toggle("chkAutoLogin", autoLogin);
        Phone.Click("btnLogin");
        var lPage = Phone.WaitForPage<FleetMapPage>();
        Phone.WaitFor(() => Api.Devices.Count == 3, "the devices");
        return lPage;
    }

    protected CMDevice Device(string name) => Api.Devices.First(d => d.Name == name);

    /// <summary>Taps the details of the device's row in the list, as a user opens a device.</summary>
    protected void OpenDevice(FleetMapPage page, string name)
    {
        var lRow = Phone.Row(page.FindByName<CollectionView>("lvwDevices"), Device(name));
        Phone.Tap(Phone.Tappable(lRow, "Details_Tapped"));
        Phone.WaitFor(() => Api.SelectedDevice?.Name == name, name + " open");
    }

    protected T Read<T>(Func<T> value) => Phone.Ui.Invoke(value);

    public virtual void Dispose()
    {
        Phone.Stop();
        Server.Stop().GetAwaiter().GetResult();
    }
}
