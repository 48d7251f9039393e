/*
 * Drives the SVR screens of the phone app end to end and checks what reaches the test server's
 * store. OpenSvr logs in, opens SVR and keeps the home page in mHome, which Listed and Status read
 * from, so it must run first. Info and ActivateAlarm build on it to reach a device's existing
 * request or an active alarm. Answer waits for a page's message box, returns its text and clicks a
 * button. Svr reads a device's SVR record from the server store, so tests can compare the screens
 * with what the phone sent.
 */
using Commissioning.Models;
using CommunityToolkit.Maui.Views;
using Maui.PDFView;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using UglyToad.PdfPig;

namespace TeltaBex.Tests;

public class SvrTests : PhoneTest
{
    /// <summary>
    /// This is set by OpenSvr. Listed and Status read their rows from this page.
    /// </summary>
    private SVRHomePage mHome;

    /// <summary>
    /// Gives an empty list while ItemsSource is still null, so a wait can poll before the list has
    /// loaded.
    /// </summary>
    private List<SVRViableDevices> Listed() =>
        Read(() => ((IEnumerable<SVRViableDevices>)mHome.FindByName<ListView>("lvwStatus").ItemsSource)?.ToList() ?? new());

    /// <summary>Opens SVR from the device list and waits for its devices.</summary>
    private void OpenSvr(string user = "alice", string password = "alice123")
    {
        LogIn(user, password);
        Phone.Tap("imgSvr");
        mHome = Phone.WaitForPage<SVRHomePage>();
        Phone.WaitFor(() => Listed().Count == 3, "the SVR devices");
    }

    /// <summary>Clicks the status button on the device's row, as it scrolls into view.</summary>
    private void Status(string name)
    {
        Phone.Click(Read(() =>
        {
            // Builds a fresh cell from the list's ItemTemplate and binds it to the named device.
            // Then it takes the cell's only Button. First throws if no device has that name, and
            // Single throws unless the template holds exactly one button.
            var lCell = (ViewCell)mHome.FindByName<ListView>("lvwStatus").ItemTemplate.CreateContent();
            lCell.BindingContext = Listed().First(d => d.Name == name);
            return ((IVisualTreeElement)lCell).GetVisualTreeDescendants().OfType<Button>().Single();
        }));
    }

    /// <summary>The existing request of the device, opened from the SVR list.</summary>
    private SVRInfoPage Info(string name)
    {
        OpenSvr();
        Status(name);
        var lPage = Phone.WaitForPage<SVRInfoPage>();
        // The request's details load after the page appears, so the caller gets the page only once
        // the summary panel shows.
        Phone.WaitFor(() => lPage.FindByName<View>("ThatchamSummary").IsVisible, "the summary");
        return lPage;
    }

    private T View<T>(Page page, string name) where T : Element => Read(() => page.FindByName<T>(name));

    /// <summary>
    /// Only visible buttons match, so a hidden button with the same text is skipped. Gives null
    /// when none matches, which the waits in Answer rely on.
    /// </summary>
    private Button Button(Page page, string text) =>
        Read(() => ((IVisualTreeElement)page).GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsVisible));

    /// <summary>Waits for the page's message box and clicks its button; gives the message shown.</summary>
    private string Answer(string button)
    {
        var lPage = Phone.CurrentPage;
        var lBox = View<CMMessageBox>(lPage, "MessageBox");
        Phone.WaitFor(() => lBox.IsVisible && Button(lPage, button) != null, "a message");
        // Icon labels in the FontAwesome font and empty labels are left out, so a title and body
        // join as "Alarm Updated | The active alarm was successfully updated". The text is read
        // before the click answers the box.
        string lMessage = Read(() => string.Join(" | ", ((IVisualTreeElement)lBox).GetVisualTreeDescendants().OfType<Label>()
            .Where(l => l.FontFamily != "FontAwesome" && !string.IsNullOrEmpty(l.Text)).Select(l => l.Text)));
        Phone.Click(Button(lPage, button));
        return lMessage;
    }

    /// <summary>Van 1's request with an alarm activated for its second contact.</summary>
    private SVRInfoPage ActivateAlarm()
    {
        var lPage = Info("Van 1");
        Phone.Click("btnActivateAlarm");
        // ActivateContact2 picks the second contact as the one to notify.
        Phone.Tap("ActivateContact2");
        Answer("Yes");
        Phone.WaitFor(() => lPage.FindByName<Button>("btnActiveAlarm").IsVisible, "the active alarm");
        return lPage;
    }

    /// <summary>Next, and waits for the panel it leads to.</summary>
    private void Next(Page page, string panel)
    {
        Phone.Click("btnNext");
        Phone.WaitFor(() => page.FindByName<View>(panel).IsVisible, panel);
    }

    /// <summary>
    /// Casts the device's ["Server"]["Svr"] record from the store to a JObject. The store is read
    /// live, so each call sees what the phone has sent up to then.
    /// </summary>
    private JObject Svr(int dbID) => (JObject)Server.Store.Device(dbID)["Server"]["Svr"];

    [Fact]
    public void TheHomePageListsTheDevicesWithTheirSvrStatus()
    {
        OpenSvr();

        // Each row pairs a device with its status text: Active, Apply or Pending.
        Assert.Equal(new[] { "Van 1 Active", "Car 2 Apply", "Truck 3 Pending" }, Listed().Select(d => d.Name + " " + d.StatusTxt));
        Assert.False(View<View>(mHome, "SearchGrid").IsVisible);
    }

    [Fact]
    public void AnEngineerFindsARequestByItsImei()
    {
        OpenSvr("bob", "bob123");
        // This login gets the IMEI search grid, which the default login's home page keeps hidden.
        Assert.True(View<View>(mHome, "SearchGrid").IsVisible);

        Phone.Type("txtSrchIMEI", "356307042441999");
        Phone.Click("DevSearchDevice");
        // An unknown IMEI only shows a toast; a known one opens that device's request page below.
        Phone.WaitFor(() => Phone.Toasts.Contains("Device not found, please try again"), "the unknown device");

        Phone.Type("txtSrchIMEI", "356307042441039");
        Phone.Click("DevSearchDevice");
        var lPage = Phone.WaitForPage<SVRRequestPage>();
        Assert.Equal(("MX19 TRK", "Truck 3"), (View<Entry>(lPage, "txtReg").Text, View<Label>(lPage, "lblDevice").Text));
    }

    [Fact]
    public void ANewRequestFilledPageByPageReachesTheServerAndTheDeviceWaitsForApproval()
    {
        OpenSvr();
        Status("Car 2");
        var lPage = Phone.WaitForPage<SVRRequestPage>();
        // The approval types load asynchronously; three items must be present before one can be
        // picked.
        Phone.WaitFor(() => lPage.FindByName<Picker>("cmbApprovalType").Items.Count == 3, "the approval types");

        Phone.Pick("cmbApprovalType", "Thatcham S7");
        Phone.Type("txtCustomnerInsurance", "Acme Insurance");
        Next(lPage, "ThatchamGrid01");
        Phone.Type("txtCustomerName", "Jo Bloggs");
        Phone.Type("txtCustomerPostcode", "SW1A 1AA");
        Next(lPage, "ThatchamGrid1");
        foreach (var (lEntry, lText) in new[] { ("txtReg", "LN70 CAR"), ("txtMake", "Kia"), ("txtModel", "Niro"), ("txtVIN", "KNACC81GFL5012345"), ("txtColor", "Grey") })
        {
            Phone.Type(lEntry, lText);
        }
        Next(lPage, "ThatchamGrid6");
        Phone.Tap("imgRegPhoto1");
        // Tapping a photo slot fills its image source, and each photo is awaited before Next.
        Phone.WaitFor(() => lPage.FindByName<Image>("imgRegPhoto1").Source != null, "the front photo");
        Next(lPage, "ThatchamGrid7");
        Phone.Tap("imgRegPhoto2");
        Phone.WaitFor(() => lPage.FindByName<Image>("imgRegPhoto2").Source != null, "the rear photo");
        Next(lPage, "ThatchamGrid8");
        Phone.Tap("imgCamera1");
        Phone.WaitFor(() => lPage.FindByName<Image>("imgPhoto1").IsVisible, "the install photo");
        Next(lPage, "ThatchamGrid9");

        // Left and opened again, the draft shows its install photo.
        Phone.Ui.Invoke(() => lPage.SendBackButtonPressed());
        Answer("Yes");
        Phone.WaitForPage<SVRHomePage>();
        Phone.WaitFor(() => Listed().Count == 3, "the SVR devices");
        Status("Car 2");
        lPage = Phone.WaitForPage<SVRRequestPage>();
        // Next is pressed again through the panels filled before, to come back to ThatchamGrid8,
        // which holds the install photo.
        foreach (var lPanel in new[] { "ThatchamGrid01", "ThatchamGrid1", "ThatchamGrid6", "ThatchamGrid7", "ThatchamGrid8" })
        {
            Next(lPage, lPanel);
        }
        Assert.True(View<Image>(lPage, "imgPhoto1").IsVisible);
        Next(lPage, "ThatchamGrid9");
        Phone.Type("txtContact1Name", "Jo Bloggs");
        Phone.Type("txtContact1Phone2", "07700 900999");
        Phone.Type("txtContact1Email", "jo@example.com");
        Next(lPage, "ThatchamGrid10");
        Next(lPage, "ThatchamGrid11");
        Next(lPage, "ThatchamSummary");
        Assert.Equal("LN70 CAR", View<Label>(lPage, "lblReg").Text);

        // The device test: its items complete one a poll, then it has passed.
        Next(lPage, "ThatchamTest");
        var lTest = View<ContentView>(lPage, "TestResultStack");
        // The test stack has three items. Before any poll the battery already reads 87% and the
        // server has counted 0 polls.
        Assert.Equal(3, Read(() => ((Layout)lTest.Content).Count));
        Assert.Equal(("87%", 0), (View<Label>(lPage, "lblTestBattery").Text, (int)Svr(2)["Test"]["Polls"]));
        Assert.False(View<Button>(lPage, "btnNext").IsVisible);
        // The passing test takes several polls, so this wait gets the larger limit of 30.
        Phone.WaitFor(() => lPage.FindByName<Label>("lblSuccess").IsVisible, "the test to pass", 30);
        // After three polls the test passes, and only then does Next show again.
        Assert.Equal((3, true), ((int)Svr(2)["Test"]["Polls"], View<Button>(lPage, "btnNext").IsVisible));

        Next(lPage, "ThatchamSig");
        // Drawing three points on the board produces the signature image that the next wait
        // expects.
        Phone.Ui.Invoke(() => lPage.FindByName<DrawingView>("DrawBoard").Draw(new(10, 10), new(80, 40), new(150, 20)));
        Phone.WaitFor(() => lPage.FindByName<Image>("ImageView").Source != null, "the signature");
        Phone.Type("txtCompletedBy", "Jo Fitter");
        Phone.Toggle("chkSig", true);
        Next(lPage, "ThatchamResult");

        var lRequest = (JObject)Svr(2)["Request"];
        // Choosing "Thatcham S7" arrives as tType 1, and a submitted request is marked Pending.
        Assert.Equal(("LN70 CAR", "Jo Bloggs", "Acme Insurance", 1, true), ((string)lRequest["VehicleReg"], (string)lRequest["Contact1Name"], (string)lRequest["InsuranceCompany"], (int)lRequest["tType"], (bool)lRequest["Pending"]));
        Assert.Equal("SW1A 1AA", (string)lRequest["CustomerInfo"]["PostCode"]);
        var lPhotos = ((JObject)Svr(2)["Photos"]).Properties().ToList();
        Assert.Equal(3, lPhotos.Count);
        // Each photo arrives as base64 JPEG: its first two bytes are the JPEG start marker FF D8,
        // and it decodes to 64 by 48.
        Assert.All(lPhotos, p => Assert.Equal(new byte[] { 0xFF, 0xD8 }, Convert.FromBase64String((string)p.Value)[..2]));
        Assert.All(lPhotos, p => Assert.Equal(new SKSizeI(64, 48), SKBitmap.DecodeBounds(Convert.FromBase64String((string)p.Value)).Size));
        // Bytes 1 to 3 of a PNG file spell "PNG", so this shows the signature was sent as a PNG.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)lRequest["SignatureSubmit"]["Base64"]), 1, 3));

        Phone.Click("btnBack");
        Phone.WaitForPage<SVRHomePage>();
        Phone.WaitFor(() => Listed().Any(d => d.Name == "Car 2" && d.StatusTxt == "Pending"), "the device to wait for approval");
    }

    [Fact]
    public void NextWithoutAnApprovalTypeShowsThePagesMessage()
    {
        OpenSvr();
        Status("Car 2");
        var lPage = Phone.WaitForPage<SVRRequestPage>();

        Phone.Click("btnNext");

        // No selection and the placeholder item are both refused with the same message. The page
        // stays on ThatchamGrid0, and no Request reaches the server.
        Assert.Equal("Please select an approval type", Answer("OK"));
        Phone.Pick("cmbApprovalType", "Select Approval Type");
        Phone.Click("btnNext");

        Assert.Equal("Please select an approval type", Answer("OK"));
        Assert.True(View<View>(lPage, "ThatchamGrid0").IsVisible);
        Assert.Null(Svr(2)["Request"]);
    }

    [Fact]
    public void APendingRequestCancelledFromItsInfoPageIsGoneOnTheServer()
    {
        var lPage = Info("Truck 3");
        // For a pending request the Next button reads "Cancel Request" and acts as the cancel.
        Assert.Equal(("MX19 TRK", "Cancel Request"), (View<Label>(lPage, "lblReg").Text, View<Button>(lPage, "btnNext").Text));

        Phone.Click("btnNext");
        Answer("Yes");

        Phone.WaitForPage<SVRHomePage>();
        // Cancelling sets the device back to Apply on the list and status 0 on the server.
        Phone.WaitFor(() => Listed().Any(d => d.Name == "Truck 3" && d.StatusTxt == "Apply"), "the list reloaded", 5);
        Assert.Null(Svr(3)["Request"]);
        Assert.Equal(0, (int)Svr(3)["Status"]);
    }

    [Fact]
    public void AnAlarmActivatedShowsWithItsContactAndClearsOnlyNearTheVehicle()
    {
        var lPage = Info("Van 1");
        Phone.Click("btnActivateAlarm");
        Phone.Tap("ActivateContact2");
        // The confirmation names the contact picked with ActivateContact2.
        Assert.Contains("Ann Lee will be notified", Answer("Yes"));
        Phone.WaitFor(() => lPage.FindByName<Button>("btnActiveAlarm").IsVisible, "the active alarm");

        Phone.Click("btnActiveAlarm");
        var lAlarm = Phone.WaitForPage<SVRAlarmActivePage>();
        Assert.Equal("Alarm activated by the customer, contact Ann Lee", View<Label>(lAlarm, "lblReason").Text);
        Assert.Equal("Demo Secure Control Room", View<Label>(lAlarm, "lblHandler").Text);
        Phone.Type("txtCrimeRef", "CR/123/26");
        Phone.Type("txtAuthority", "West Yorkshire Police");
        Phone.Click(Button(lAlarm, "Update Details"));
        Assert.Equal("Alarm Updated | The active alarm was successfully updated", Answer("OK"));
        // The crime reference is stored on the server as the alert's CRNAuthorityReference.
        Assert.Equal("CR/123/26", (string)Svr(1)["Alert"]["CRNAuthorityReference"]);

        // The phone is in Leeds, half a kilometre from the van: the clear is refused.
        Phone.Click(Button(lAlarm, "Clear Alarm"));
        Answer("Yes");
        Assert.StartsWith("Unable to Clear Alarm", Answer("OK"));
        // A refused clear leaves the status at 2, the value the device holds while the alarm is
        // active.
        Assert.Equal(2, (int)Svr(1)["Status"]);

        // Moving the phone to these coordinates lets the same clear succeed, as the test name has
        // it.
        Phone.Location = new(53.8010, -1.5490);
        Phone.Click(Button(lAlarm, "Clear Alarm"));
        Answer("Yes");
        Assert.StartsWith("Alarm Cleared", Answer("OK"));
        Phone.WaitForPage<SVRInfoPage>();
        Phone.WaitFor(() => lPage.FindByName<View>("ThatchamSummary").IsVisible && !lPage.FindByName<View>("btnActiveAlarm").IsVisible, "the summary reloaded");
        Assert.Null(Svr(1)["Alert"]);
        // A cleared alarm removes the Alert record and sets the status to 1.
        Assert.Equal(1, (int)Svr(1)["Status"]);

        Phone.Click("btnBack");
        Phone.WaitForPage<SVRHomePage>();
    }

    [Fact]
    public void ASuspensionSetIsReadBack()
    {
        Info("Van 1");
        Phone.Click("btnDelayAlarm");
        var lPage = Phone.WaitForPage<SVRAlarmDelayPage>();
        // The picker shows the default of 2 hours and 0 minutes before anything is chosen.
        Assert.Equal(("2", "0"), ((string)View<Picker>(lPage, "cmbHours").SelectedItem, (string)View<Picker>(lPage, "cmbMinutes").SelectedItem));

        Phone.Pick("cmbHours", "1");
        Phone.Pick("cmbMinutes", "30");
        // The label reads "1 h 30 min, until dd MMM HH:mm". 1 h 30 min is 90 minutes, so a window
        // of 89 to 91 minutes allows for the clock moving during the test.
        string[] lDelay = View<Label>(lPage, "lblDelay").Text.Split(", until ");
        Assert.Equal("1 h 30 min", lDelay[0]);
        Assert.InRange(DateTime.ParseExact(lDelay[1], "dd MMM HH:mm", null), DateTime.Now.AddMinutes(89), DateTime.Now.AddMinutes(91));
        Phone.Click("btnSuspend");
        Assert.Contains("suspended for 1 h 30 min, until", Answer("Yes"));

        Phone.WaitFor(() => lPage.FindByName<View>("ActiveStack").IsVisible, "the suspension");
        // The server keeps the end time in UTC, so it is turned to local time before comparing it
        // with now and with the label.
        var lUntil = DateTime.Parse((string)Svr(1)["Delay"]["UTCTime"]).ToLocalTime();
        Assert.InRange(lUntil, DateTime.Now.AddMinutes(89), DateTime.Now.AddMinutes(91));
        Assert.Equal((1, 30), ((int)Svr(1)["Delay"]["Hours"], (int)Svr(1)["Delay"]["Minutes"]));
        Assert.Equal(lUntil.ToString("dd MMM HH:mm"), View<Label>(lPage, "lblSuspended").Text);

        Phone.Click(Button(lPage, "Clear"));
        Answer("Yes");
        // Clearing returns the page to its inactive layout, where Suspend is offered again.
        Phone.WaitFor(() => lPage.FindByName<View>("InactiveStack").IsVisible, "the inactive layout");
        Assert.True(View<Button>(lPage, "btnSuspend").IsVisible);
    }

    [Fact]
    public void TheCertificateHoldsTheRequestsVehicleAndCanBeShared()
    {
        var lInfo = Info("Van 1");
        Phone.Click(Button(lInfo, "Certificate"));
        var lPage = Phone.WaitForPage<SVRCertificatePage>();

        // The viewer's Uri is a file path, opened with PdfPig to read the text of page 1.
        string lFile = View<PdfView>(lPage, "pdfviewer").Uri;
        using (var lPdf = PdfDocument.Open(lFile))
        {
            Assert.Contains("Vehicle: YX21 VNA Ford Transit White", lPdf.GetPage(1).Text);
        }
        Phone.Tap("imgSave");
        // imgSave shares exactly one file: the PDF shown.
        Assert.Equal(lFile, Phone.Shared.Single());
    }

    [Fact]
    public void TheCloseIconOnTheAlarmClearedMessageGoesOnAsOkDoes()
    {
        ActivateAlarm();
        Phone.Click("btnActiveAlarm");
        var lAlarm = Phone.WaitForPage<SVRAlarmActivePage>();
        Phone.Location = new(53.8010, -1.5490);
        Phone.Click(Button(lAlarm, "Clear Alarm"));
        Answer("Yes");

        var lBox = View<CMMessageBox>(lAlarm, "MessageBox");
        Phone.WaitFor(() => lBox.IsVisible && Button(lAlarm, "OK") != null, "the message");
        // Taps the only FontAwesome label in the box, the close icon, in place of OK. It must
        // still lead back to the info page.
        Phone.Tap(Read(() => ((IVisualTreeElement)lBox).GetVisualTreeDescendants().OfType<Label>().Single(l => l.FontFamily == "FontAwesome")));
        Phone.WaitForPage<SVRInfoPage>();
    }

    [Fact]
    public void ASuspensionThatCannotBeFetchedIsNotOpened()
    {
        Info("Van 1");
        // With the server stopped, fetching the delay settings fails, and the info page has to
        // stay open.
        Server.Stop().Wait();

        Phone.Click("btnDelayAlarm");

        Assert.Equal("Unable to get alarm delay settings at the moment", Answer("OK"));
        Assert.IsType<SVRInfoPage>(Phone.CurrentPage);
    }

    [Fact]
    public void TheActiveAlarmTappedAgainWhileItLoadsOpensOnce()
    {
        var lPage = ActivateAlarm();

        // Tapped three times before the alarm's details arrive.
        var lButton = View<Button>(lPage, "btnActiveAlarm");
        // All three clicks run in one UI invocation, so they happen before any reply arrives. The
        // sleep then gives any extra page time to be pushed before the modal stack is counted.
        Phone.Ui.Invoke(() => { Phone.Click(lButton); Phone.Click(lButton); Phone.Click(lButton); });
        Phone.WaitForPage<SVRAlarmActivePage>();
        Thread.Sleep(1000);
        Assert.Single(Read(() => Phone.Window.Navigation.ModalStack.OfType<SVRAlarmActivePage>().ToList()));
    }

    [Fact]
    public void TheClosedSvrPageStopsPolling()
    {
        OpenSvr();
        Phone.Click("btnBack");
        Phone.WaitForPage<FleetMapPage>();

        // Server.Store is locked because the server may be reading it at the same time. Status 4
        // is set only after SVR is closed.
        lock (Server.Store) Svr(2)["Status"] = 4;
        Thread.Sleep(17000);

        // After 17 seconds the closed page's list still shows Apply, so it has not reloaded since
        // the status changed.
        Assert.Contains(Listed(), d => d.Name == "Car 2" && d.StatusTxt == "Apply");
    }
}
