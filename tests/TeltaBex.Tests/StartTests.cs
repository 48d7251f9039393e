/*
 * Tests start-up and login of the phone app against the test server. They check that a login lists
 * the account's devices and that a password with URL-special characters gets through. They also
 * check that a wrong password leaves the login page with the server's text. Other tests stop the
 * phone and start it again on the same DataDirectory, to see what a restart keeps: auto-login, the
 * remembered user name and the message queue. The last test checks how the panel address is built
 * from ApiUrl.
 */
namespace TeltaBex.Tests;

public class StartTests : PhoneTest
{
    [Fact]
    public void LoggingInListsTheAccountsDevices()
    {
        var lPage = LogIn();

        var lList = lPage.FindByName<CollectionView>("lvwDevices");
        // ItemsSource is read inside Phone.Ui.Invoke so the bound collection is read on the UI
        // thread. The expected names are in alphabetical order.
        var lNames = Phone.Ui.Invoke(() => ((IEnumerable<CMDevice>)lList.ItemsSource).Select(d => d.Name).ToList());
        Assert.Equal(new[] { "Car 2", "Truck 3", "Van 1" }, lNames);
    }

    [Fact]
    public void APasswordWithAnAmpersandPlusAndHashLogsIn()
    {
        // Setting the password in the server's store first means the login succeeds only if the
        // server receives these exact characters.
        Server.Store.Account(101)["Users"][0]["Password"] = "a&b+c#1";

        LogIn(password: "a&b+c#1", remember: true);
        Assert.Equal("alice", Api.CurrentLogin.Username);
        // The logged messages must not contain the percent-escaped form of the password.
        Assert.DoesNotContain(Api.CallLog, l => l.Message.Contains(Uri.EscapeDataString("a&b+c#1")));
    }

    [Fact]
    public void AWrongPasswordStaysOnTheLoginPageWithTheServersReason()
    {
        Phone.WaitForPage<LoginPage>();
        Phone.Type("txtAccount", "demo");
        Phone.Type("txtUsername", "alice");
        Phone.Type("txtPassword", "wrong");
        Phone.Click("btnLogin");

        var lMessage = Phone.Find<Label>("lblMessage");
        // The reply arrives asynchronously, so the page type is checked only once the message
        // label has text.
        Phone.WaitFor(() => !string.IsNullOrEmpty(lMessage.Text), "the failure message");
        Assert.IsType<LoginPage>(Phone.CurrentPage);
        Assert.Equal("Invalid account, user name or password", Phone.Ui.Invoke(() => lMessage.Text));
    }

    [Fact]
    public void AutoLoginKeptFromTheLastStartOpensTheDeviceListStraightAway()
    {
        LogIn(remember: true, autoLogin: true);
        Phone.Stop();

        // Phone.Start returns a new phone, so the assertions below use lPhone and not the stopped
        // Phone.
        var lPhone = Phone.Start(DataDirectory, Server.ApiUrl);

        lPhone.WaitForPage<FleetMapPage>();
        // The login page must never have been shown during this start.
        Assert.DoesNotContain(nameof(LoginPage), lPhone.Pages);
        Assert.Equal("alice", Api.CurrentLogin.Username);
    }

    [Fact]
    public void WithoutAutoLoginTheNextStartShowsTheRememberedAccount()
    {
        LogIn(remember: true);
        Phone.Stop();

        var lPhone = Phone.Start(DataDirectory, Server.ApiUrl);

        lPhone.WaitForPage<LoginPage>();
        Assert.Equal("alice", lPhone.Ui.Invoke(() => lPhone.Find<Entry>("txtUsername").Text));
    }

    [Fact]
    public void TheMessageQueueSavedLastComesBackOnTheNextStart()
    {
        var lOldFolder = Directory.CreateDirectory(Path.Combine(DataDirectory, "cache", "CMStorage")).FullName;
        // This file under cache/CMStorage holds asset 2, but after the restart the single queued
        // item is asset 1. So the queue that comes back is the one the API saved last, not this
        // file.
        File.WriteAllText(Path.Combine(lOldFolder, "MessageQ.json"), "[{\"AssetID\":2}]");
        Read(() => Api.AddSubmitSVRToQ(new Commissioning.Models.SVRRequestModel { AssetID = 1 })).Wait();
        Phone.Stop();

        Phone.Start(DataDirectory, Server.ApiUrl).WaitForPage<LoginPage>();
        Assert.Equal(1, Api.mMsgQ.Single().AssetID);
    }

    [Fact]
    public void ThePanelAndSvrAddressesReplaceTheLastSegmentOfTheServerAddress()
    {
        Api.ApiUrl = "http://127.0.0.1:5000/MobileAPI/";

        Assert.Equal("http://127.0.0.1:5000/tracking/", Api.GetPanelUrl().Result.ToString());
        Assert.Equal("http://127.0.0.1:5000/SVR/", Api.GetPanelUrl("SVR").Result.ToString());
    }
}
