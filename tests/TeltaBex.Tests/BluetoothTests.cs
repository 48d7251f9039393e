using System.Text;
using Android.Bluetooth;
using Android.Content;
using Newtonsoft.Json.Linq;
using TeltaBex.BluetoothConnect.Pages;
using TeltaBex.Platforms.Droid;

namespace TeltaBex.Tests;

public class BluetoothTests : PhoneTest
{
    /// <summary>Van 1's tracker in range with this PIN (the server's is 1234), and its cog tapped on the map.</summary>
    private BluetoothConnectPage OpenBluetooth(string trackerPin = "1234")
    {
        // This comes before the device is opened because the page uses the tracker's range and PIN
        // when it connects, which is also why the wrong-PIN test calls it again before Connect.
        BluetoothAdapter.DefaultAdapter.InRange("8C1F64A2B301", trackerPin);
        OpenDevice(LogIn(), "Van 1");
        Phone.Tap("imgDevice");
        return Phone.WaitForPage<BluetoothConnectPage>();
    }

    /// <summary>
    /// First throws when nothing matches, so a missing control fails the test at once instead of
    /// giving null.
    /// </summary>
    private T Find<T>(Page page, Func<T, bool> which) where T : View =>
        Read(() => page.GetVisualTreeDescendants().OfType<T>().First(which));

    /// <summary>
    /// The page's first Editor, whichever it is, is taken as the output box, which is polled until
    /// it contains the text.
    /// </summary>
    private void WaitForOutput(Page page, string text) =>
        Phone.WaitFor(() => Find<Editor>(page, e => true).Text.Contains(text), text + " in the output");

    /// <summary>
    /// Single fails unless exactly one log was uploaded. Mode 1 events are the commands sent, and
    /// their replies come back as Mode 2 events, as the first test checks.
    /// </summary>
    private List<string> SentInTheLog() =>
        Server.Store.Device(1)["Server"]["BTLogs"].Single()["Events"].Where(e => (int)e["Mode"] == 1).Select(e => (string)e["Message"]).ToList();

    [Fact]
    public void ASessionRunsTheStartUserAndEndCommandsAndUploadsItsLog()
    {
        var lPage = OpenBluetooth();
        WaitForOutput(lPage, "getver: OK");
        WaitForOutput(lPage, "getinfo: OK");

        Phone.Click("Unlock");
        WaitForOutput(lPage, "setdigout 0: OK");

        Phone.Click("Disconnect");
        Phone.WaitForPage<FleetMapPage>();
        // Both setdigout commands come from the one Unlock click, between the start commands and
        // the getio and battery that Disconnect runs.
        Assert.Equal(new[] { "getver", "getinfo", "setdigout 1", "setdigout 0", "getio", "battery" }, SentInTheLog());
        Assert.Contains(Server.Store.Device(1)["Server"]["BTLogs"].Single()["Events"], e => (int)e["Mode"] == 2 && ((string)e["Message"]).Contains("setdigout 1: OK"));
    }

    [Fact]
    public void AWrongPinShowsTheFailureTextAndConnectTriesAgain()
    {
        var lPage = OpenBluetooth("0000");
        // The busy overlay is taken to be the ActivityIndicator's grandparent.
        var lBusy = Read(() => (View)Find<ActivityIndicator>(lPage, a => true).Parent.Parent);
        var lTitle = Find<Label>(lPage, l => l.FontSize == 30);
        Phone.WaitFor(() => lTitle.Text != null && !lBusy.IsVisible, "the connect attempt");
        Assert.True(Read(() => Find<Label>(lPage, l => l.Text.StartsWith("Unable to find device")).IsVisible));
        Assert.False(Read(() => Find<Button>(lPage, b => b.Text == "Disconnect").IsVisible));

        // Putting the tracker back with the server's PIN lets the second Connect succeed.
        BluetoothAdapter.DefaultAdapter.InRange("8C1F64A2B301", "1234");
        Phone.Click("Connect");
        WaitForOutput(lPage, "getinfo: OK");
    }

    [Fact]
    public void AFailedUploadOffersARetryThatSendsTheLog()
    {
        var lPage = OpenBluetooth();
        WaitForOutput(lPage, "getinfo: OK");
        var lServer = (JObject)Server.Store.Device(1)["Server"];
        var lBluetooth = lServer["Bluetooth"];
        // Without its Bluetooth entry the device's log upload fails; the entry is kept so it can
        // be restored before the retry.
        lServer.Remove("Bluetooth");

        Phone.Click("Disconnect");
        Phone.WaitForPage<EventLogSendResolver>();
        Assert.Null(lServer["BTLogs"]);

        lServer["Bluetooth"] = lBluetooth;
        Phone.Click("btnRetry");
        Phone.WaitForPage<FleetMapPage>();
        // There is no setdigout here because this session had no Unlock, and the retry uploads the
        // log once.
        Assert.Equal(new[] { "getver", "getinfo", "getio", "battery" }, SentInTheLog());
    }

    [Fact]
    public void BackWhileTheEndCommandsRunSendsThemOnceAndThePageClosesOnTheUiThread()
    {
        var lPage = OpenBluetooth();
        WaitForOutput(lPage, "getinfo: OK");
        var lPoppedOnUi = new List<bool>();
        // For each modal pop, records whether it ran on the UI thread.
        Phone.Window.ModalPopped += (s, e) => lPoppedOnUi.Add(Phone.Ui.IsCurrent);

        Phone.Click("Disconnect");
        // Back comes straight after Disconnect, while the end commands may still be running, and
        // the log below shows they were sent only once.
        Phone.Back();
        Phone.WaitForPage<FleetMapPage>();
        Phone.WaitFor(() => lPoppedOnUi.Count > 0, "the page closed");
        Assert.Equal(new[] { "getver", "getinfo", "getio", "battery" }, SentInTheLog());
        Assert.Equal(new[] { true }, lPoppedOnUi);
    }

    [Fact]
    public void PhoneTaggingChosenOnTheLoginPageAdvertisesTheTagsUntilUnticked()
    {
        LogIn(remember: true);
        Phone.Start(DataDirectory, Server.ApiUrl).WaitForPage<LoginPage>();
        Assert.True(Read(() => Phone.Find<Grid>("PTG").IsVisible));
        Phone.Toggle("chkBleStatic", true);
        Phone.Toggle("Advertise rolling code", true);
        Assert.True(Read(() => Phone.Find<Picker>("cmbBLEDevSel").IsVisible));
        Phone.Pick("cmbBLEDevSel", "Van 1");
        LogIn(remember: true);

        Assert.True(Context.RunningServices.ContainsKey(typeof(BeaconForegroundService)));
        var lAdvertised = BluetoothAdapter.DefaultAdapter.BluetoothLeAdvertiser.Advertising.Single();
        Assert.Equal("6f2c1a9e-3b7d-4c1e-9a55-2d8e1f0b7c31", lAdvertised.ServiceUuids.Single().ToString());
        string lCode = Encoding.ASCII.GetString(lAdvertised.ManufacturerSpecificData.Values.Single());
        // Accepts the code for now or for 30 seconds earlier, so a code change between advertising
        // and this check doesn't fail the test.
        Assert.Contains(lCode, new[] { 0, -30 }.Select(s => BleBeaconService.RollingCode("VAN1TAGSECRET", DateTimeOffset.UtcNow.AddSeconds(s))));

        Phone.Start(DataDirectory, Server.ApiUrl).WaitForPage<LoginPage>();
        // After the restart, the ticks and the chosen device come back from what was remembered.
        Assert.True(Read(() => Phone.Find<CheckBox>("chkBleStatic").IsChecked && Phone.Find<CheckBox>("chkBleRoll").IsChecked));
        Assert.Equal("Van 1", Read(() => Phone.Find<Picker>("cmbBLEDevSel").SelectedItem.ToString()));
        Phone.Toggle("chkBleStatic", false);
        Phone.Toggle("chkBleRoll", false);
        LogIn(remember: true);
        // Unticking both options and logging in again ends all advertising.
        Assert.Empty(BluetoothAdapter.DefaultAdapter.BluetoothLeAdvertiser.Advertising);
    }
}
