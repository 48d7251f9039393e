/*
 * Covers the cog menu on the device list. Choose queues an answer for the choice sheet and taps
 * imgSettings, so the app takes that choice. Account settings, push settings and logging out are
 * all checked. Saved values are proved by logging out and back in, then reading them from Api,
 * from the server's store or from the page again.
 */
namespace TeltaBex.Tests;

public class SettingsTests : PhoneTest
{
    /// <summary>Taps the cog on the device list and picks one of its choices.</summary>
    private void Choose(string choice)
    {
        // The answer must be queued before the tap, because the tap raises the sheet that consumes
        // it.
        Phone.Answer(choice);
        Phone.Tap("imgSettings");
    }

    [Fact]
    public void ASpeedUnitAndDateFormatSavedOnTheAccountSettingsPageComeBackOnTheNextLogin()
    {
        LogIn();
        Choose("Account Settings");
        Phone.WaitForPage<FleetAccountSettings>();

        // Each setting opens FleetSettingsList; picking a value and going back returns to the
        // settings page with its label updated, and Save then sends both changes.
        Phone.Tap("SpeedGrid");
        Phone.WaitForPage<FleetSettingsList>();
        Phone.Pick("lvwSettings", "kph");
        Phone.Tap("imgBack");
        Phone.WaitForPage<FleetAccountSettings>();

        Phone.Tap("DateGrid");
        Phone.WaitForPage<FleetSettingsList>();
        Phone.Pick("lvwSettings", "month/day/year");
        Phone.Tap("imgBack");
        Phone.WaitForPage<FleetAccountSettings>();
        Assert.Equal("month/day/year", Read(() => Phone.Find<Label>("lblDate").Text));
        Phone.Click("btnSave");
        Phone.WaitFor(() => Phone.Toasts.Contains("Account settings saved"), "the toast");

        Phone.Tap("imgBack");
        Choose("Log Out");
        // After a fresh login, the US date format and kph speed come back from the server.
        OpenDevice(LogIn(), "Van 1");
        Assert.Equal(DateFormat.US, Api.CurrentLogin.DateFormat);
        Assert.Equal("55kph", Api.SelectedDevice.SpeedStr);
    }

    [Fact]
    public void AccountSettingsTheServerCannotTakeGiveTheFailureMessage()
    {
        LogIn();
        Choose("Account Settings");
        Phone.WaitForPage<FleetAccountSettings>();
        // The server stops after the page has loaded, so only the save fails.
        Server.Stop().Wait();

        Phone.Click("btnSave");

        Phone.WaitFor(() => Phone.Toasts.Contains("Failed to save account settings"), "the toast");
    }

    [Fact]
    public void PushSwitchesSavedComeBackFromTheServer()
    {
        LogIn();
        Choose("Push Settings");
        var lPage = Phone.WaitForPage<FleetPushSettingsPage>();
        // Each row of PushStack is a Grid holding one Switch, and in the seeded state only the
        // first is on.
        var lSwitches = Read(() => lPage.FindByName<StackLayout>("PushStack").Children.Select(r => ((Grid)r).Children.OfType<Switch>().Single()).ToList());
        Assert.Equal(new[] { true, false, false, false }, Read(() => lSwitches.Select(s => s.IsToggled).ToArray()));

        Phone.Toggle("Ignition on", false);
        Phone.Toggle("Fence breach", true);
        Phone.Toggle("Low battery", true);
        Phone.Type("txtDevName", "Alices phone");
        Phone.Click("btnSave");
        Phone.WaitFor(() => Phone.Toasts.Contains("Settings Saved"), "the toast");

        // GetPushSettings reloads from the server, so the checked values are the saved ones.
        Assert.True(Api.GetPushSettings().Result);
        Assert.Equal((12, "Alices phone"), (Api.PushSettings.Value, Api.PushSettings.DevName));
        // The server keys phones by the id the app wrote to android_id in the test's data
        // directory.
        var lPhoneId = File.ReadAllText(Path.Combine(DataDirectory, "android_id"));
        Assert.Equal("Alices phone", (string)Server.Store.Account(101)["Phones"][lPhoneId]["DevName"]);

        Phone.Tap("imgBack");
        Choose("Log Out");
        LogIn();
        Choose("Push Settings");
        Phone.WaitForPage<FleetPushSettingsPage>();
        Assert.Equal("Alices phone", Read(() => Phone.Find<Entry>("txtDevName").Text));
    }

    [Fact]
    public void LoggingOutFromTheCogReturnsToTheLoginPage()
    {
        LogIn();

        Choose("Log Out");

        Phone.WaitForPage<LoginPage>();
        Assert.Null(Api.CurrentLogin);
    }

    [Fact]
    public void ALogoutFromTheServerReturnsToTheLoginPage()
    {
        LogIn();
        // Waits for the SignalR connection so the server's logout for the current session can
        // reach the app, which then returns to the login page and clears CurrentLogin.
        Phone.WaitFor(() => Api.SignalRConnected, "the panel's connection");

        Server.SendLogout(Api.CurrentLogin.SessionID).Wait();

        Phone.WaitForPage<LoginPage>();
        Assert.Null(Api.CurrentLogin);
    }
}
