/*
 * Drives the device commands page end to end. OpenCommands logs in, opens Van 1 and taps the
 * commands icon, then each test works the page's controls and checks three things: what the UI
 * shows, the toasts raised, and what the server's store recorded. UI values are read on the UI
 * thread through Read, and selections are made inside Phone.Ui.Invoke by Choose. Responses reads
 * the Data strings the server stored for device 1, so checks on a send compare against what the
 * server actually received.
 */
namespace TeltaBex.Tests;

public class CommandTests : PhoneTest
{
    /// <summary>
    /// Waits for exactly four names because Van 1's seeded commands number four; waiting only for
    /// the page would let a test read the list before it loads. Defaults to alice, whose page hides
    /// the SMS button; the tests that click the SMS and DataLink buttons log in as bob.
    /// </summary>
    private FleetCommandsPage OpenCommands(string user = "alice", string password = "alice123")
    {
        OpenDevice(LogIn(user, password), "Van 1");
        Phone.Tap("imgCommands");
        var lPage = Phone.WaitForPage<FleetCommandsPage>();
        Phone.WaitFor(() => Listed(lPage).Count == 4, "the commands");
        return lPage;
    }

    /// <summary>
    /// A null ItemsSource yields an empty list instead of throwing, which the failed-load test
    /// relies on before and after searching.
    /// </summary>
    private List<string> Listed(FleetCommandsPage page) =>
        Read(() => ((IEnumerable<Commands>)page.FindByName<CollectionView>("lvwCommands").ItemsSource)?.Select(c => c.CommandName).ToList() ?? new List<string>());

    /// <summary>
    /// Sets SelectedItem to the first item with the matching CommandName, as a tap would; First
    /// throws if that name is not in the current, possibly filtered, source.
    /// </summary>
    private void Choose(FleetCommandsPage page, string command) => Phone.Ui.Invoke(() =>
    {
        var lList = page.FindByName<CollectionView>("lvwCommands");
        lList.SelectedItem = ((IEnumerable<Commands>)lList.ItemsSource).First(c => c.CommandName == command);
    });

    /// <summary>
    /// A missing Responses node gives an empty list, so Assert.Empty holds before any send.
    /// </summary>
    private List<string> Responses => Server.Store.Device(1)["Server"]["Responses"]?.Select(r => (string)r["Data"]).ToList() ?? new List<string>();

    [Fact]
    public void TheDevicesCommandsAreListedWithTheCreditsInTheTitle()
    {
        var lPage = OpenCommands();

        Assert.Equal(new[] { "Locate now", "Block engine", "Unblock engine", "Reset GPS" }, Listed(lPage));
        // The title carries the account's SMS credit count, 2 for alice here.
        Assert.Equal("Commands (2 SMS Credits)", Read(() => lPage.FindByName<Label>("lblTitle").Text));
        // Finds the rendered cell for the second active command and expects exactly one label in
        // it, holding the command's name.
        var lRow = Phone.Row(lPage.FindByName<CollectionView>("lvwCommands"), Api.ActiveCommands[1]);
        Assert.Equal("Block engine", Read(() => ((IVisualTreeElement)lRow).GetVisualTreeDescendants().OfType<Label>().Single().Text));
    }

    [Fact]
    public void CommandsThatFailToLoadShowNoneOfTheLastDevicesCommands()
    {
        // Van 1's four commands load first, so after switching to Car 2 with the server stopped
        // the page must not keep showing them.
        OpenCommands();
        Phone.Back();
        Phone.Pick("cmbDevices", "Car 2");
        Server.Stop().Wait();

        Phone.Tap("imgCommands");
        var lPage = Phone.WaitForPage<FleetCommandsPage>();
        // The activity indicator stopping marks the failed load as finished; checking the list
        // earlier could pass on a list not yet filled.
        Phone.WaitFor(() => !Read(() => lPage.FindByName<ActivityIndicator>("Loading").IsRunning), "the commands to load");
        Assert.Empty(Listed(lPage));

        // Searching after the failed load must also leave the list empty rather than refill it.
        Phone.Type("searchBar", "gps");
        Assert.Empty(Listed(lPage));
    }

    [Fact]
    public void AHiddenCommandShowsNoFrame()
    {
        // Marks Block engine hidden in the server's store before the page loads; its row is still
        // in the list but not visible, while the first command's row stays visible.
        Server.Store.Device(1)["Server"]["Commands"].First(c => (string)c["CommandName"] == "Block engine")["isVisible"] = false;
        var lPage = OpenCommands();

        var lList = lPage.FindByName<CollectionView>("lvwCommands");
        Assert.False(Read(() => Phone.Row(lList, Api.ActiveCommands[1]).IsVisible));
        Assert.True(Read(() => Phone.Row(lList, Api.ActiveCommands[0]).IsVisible));
    }

    [Fact]
    public void EachTransportReachesTheServerAndSmsTakesACredit()
    {
        var lPage = OpenCommands("bob", "bob123");

        Choose(lPage, "Locate now");
        Phone.Click("btnSaveDataLink");
        // Waiting for each toast before choosing the next command keeps the two sends from
        // overlapping, so Responses has a fixed order.
        Phone.WaitFor(() => Phone.Toasts.Count == 1, "the first toast");
        Choose(lPage, "Reset GPS");
        Phone.Click("btnSaveSMS");
        Phone.WaitFor(() => Phone.Toasts.Count == 2, "the second toast");

        Assert.Equal(new[] { "Command sent", "Command sent" }, Phone.Toasts);
        // The server records the transport after the command name, and after the SMS send the
        // title shows 1 credit left.
        Assert.Equal(new[] { "Locate now (DataLink)", "Reset GPS (SMS)" }, Responses);
        Assert.Equal("Commands (1 SMS Credits)", Read(() => lPage.FindByName<Label>("lblTitle").Text));
    }

    [Fact]
    public void AMessageIsSentWithTheSingleSendButton()
    {
        var lPage = OpenCommands();
        // With the SMS button hidden, the single btnSaveMsg sends, and the stored response carries
        // no transport suffix.
        Assert.False(Read(() => lPage.FindByName<Button>("btnSaveSMS").IsVisible));

        Choose(lPage, "Block engine");
        Phone.Click("btnSaveMsg");

        Phone.WaitFor(() => Phone.Toasts.Contains("Command sent"), "the toast");
        Assert.Equal(new[] { "Block engine" }, Responses);
    }

    [Fact]
    public void AnSmsWithNoCreditsLeftFails()
    {
        // Zeroes account 101's credits in the store before login, so the SMS is refused and
        // nothing reaches device 1's responses.
        Server.Store.Account(101)["Account"]["SMSCredits"] = 0;
        var lPage = OpenCommands("bob", "bob123");

        Choose(lPage, "Locate now");
        Phone.Click("btnSaveSMS");

        Phone.WaitFor(() => Phone.Toasts.Contains("Failed to Send Command"), "the failure");
        Assert.Empty(Responses);
    }

    [Fact]
    public void AutoRefreshListsTheResponseAndTheResponsePageShowsItDelivered()
    {
        var lPage = OpenCommands();
        Choose(lPage, "Locate now");
        Phone.Click("btnSaveMsg");
        Phone.WaitFor(() => Phone.Toasts.Count == 1, "the toast");

        // Auto refresh is turned on only after the send's toast, so the refresh itself must fetch
        // the response, and the wait also needs it marked delivered.
        Phone.Toggle("chkAutoRefresh", true);

        var lList = lPage.FindByName<ListView>("lvwResponses");
        Phone.WaitFor(() => lList.ItemsSource is List<DeviceResponseData> l && l.Count == 1 && l[0].IsDelivered, "the delivered response");
        var lRow = Read(() =>
        {
            // Builds a cell from the item template and binds it to the first response to read the
            // labels the list would render: a dd/MM/yyyy-style date and time, then the command
            // name.
            var lCell = (ViewCell)lList.ItemTemplate.CreateContent();
            lCell.BindingContext = ((List<DeviceResponseData>)lList.ItemsSource)[0];
            return ((IVisualTreeElement)lCell.View).GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList();
        });
        Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d \| Locate now$", string.Join(" | ", lRow));
        // The toggle is also persisted, read back here from storage.
        Assert.True(Api.Storage.LoadFromStorage().Result.AutoRefreshResponses);

        Phone.Click("btnResponse");
        var lResponses = Phone.WaitForPage<FleetCommandsResponsePage>();
        var lShown = Read(() => ((IEnumerable<DeviceResponseData>)lResponses.FindByName<CollectionView>("lvwResponses").ItemsSource).Single());
        Assert.Equal(("Locate now", true), (lShown.Data, lShown.IsDelivered));
    }

    [Fact]
    public void AutoRefreshGoesOnAfterTheResponsePageIsClosed()
    {
        var lPage = OpenCommands();
        // Auto refresh is on when the response page opens and the sleep lets its timer tick while
        // the commands page is covered; the later send must still appear in lvwResponses, which
        // needs refreshing to go on after returning.
        Phone.Toggle("chkAutoRefresh", true);
        Phone.Click("btnResponse");
        Phone.WaitForPage<FleetCommandsResponsePage>();
        Thread.Sleep(6000); // the timer's next tick finds the page gone
        Phone.Back();
        Phone.WaitForPage<FleetCommandsPage>();

        Choose(lPage, "Locate now");
        Phone.Click("btnSaveMsg");

        var lList = lPage.FindByName<ListView>("lvwResponses");
        Phone.WaitFor(() => lList.ItemsSource is List<DeviceResponseData> l && l.Count == 1, "the response");
    }

    [Fact]
    public void TheSearchBoxFiltersTheCommands()
    {
        var lPage = OpenCommands();

        // Sets the text directly on the UI thread instead of typing; BLOCK finds both Block engine
        // and Unblock engine, so the match ignores case and looks anywhere in the name.
        Phone.Ui.Invoke(() => lPage.FindByName<SearchBar>("searchBar").Text = "BLOCK");

        Assert.Equal(new[] { "Block engine", "Unblock engine" }, Listed(lPage));
    }

    [Fact]
    public void TheTachoCheckShowsTheServersAnswer()
    {
        OpenCommands();

        // The server's answer names the device the tacho is fitted to and comes back as a toast.
        Phone.Type("txtTacho", "1000000012345678");
        Phone.Click("Tacho Check");

        Phone.WaitFor(() => Phone.Toasts.Contains("Tacho 1000000012345678 is fitted to Van 1"), "the answer");
    }
}
