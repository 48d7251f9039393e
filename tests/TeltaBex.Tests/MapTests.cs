/*
 * Exercises the fleet map page after login. It covers the device list with its search and group
 * filters, opening a device onto the CMMap, moves pushed from the server store, the map type,
 * fences, the route hand-off, arming and the all-devices map. UI values are read on the UI thread
 * through Read, while native state is checked through the CMMapHandler's Google map, markers and
 * info windows. Server data is changed in the store before LogIn, or through Store.Changed, so the
 * app receives it from the server.
 */
using Android.Gms.Maps;
using Android.Widget;
using Microsoft.Maui.Maps;
using MapsMap = Microsoft.Maui.Controls.Maps.Map;

namespace TeltaBex.Tests;

public class MapTests : PhoneTest
{
    private List<string> Listed(FleetMapPage page) =>
        Read(() => ((IEnumerable<CMDevice>)page.FindByName<CollectionView>("lvwDevices").ItemsSource).Select(d => d.Name).ToList());

    [Fact]
    public void SearchNarrowsTheListAndClearingTheFilterBringsEveryDeviceBack()
    {
        var lPage = LogIn();

        // VAN matches only Van 1, so the search ignores case, and the clear-filter image shows
        // while a filter is set; clearing brings back all three seeded devices.
        Phone.Type("txtSearch", "VAN");
        Assert.Equal(new[] { "Van 1" }, Listed(lPage));
        Assert.True(Read(() => Phone.Find<Image>("imgClearFilter").IsVisible));

        Phone.Tap("imgClearFilter");
        Assert.Equal(3, Listed(lPage).Count);
    }

    [Fact]
    public void AGroupShowsOnlyItsDevices()
    {
        var lPage = LogIn();

        // The North group holds Truck 3 and Van 1; picking All restores all three devices.
        Phone.Pick("cmbGroups", "North");
        Assert.Equal(new[] { "Truck 3", "Van 1" }, Listed(lPage));

        Phone.Pick("cmbGroups", "All");
        Assert.Equal(3, Listed(lPage).Count);
    }

    [Fact]
    public void OpeningADevicePutsItsMarkerAtItsPositionAndTheOtherPickerSwitchesDevice()
    {
        var lPage = LogIn();

        OpenDevice(lPage, "Van 1");

        var lMap = lPage.FindByName<CMMap>("MainMap");
        // An open device's map shows one pin at its stored position with the region centred on it.
        Assert.True(Read(() => lPage.FindByName<Grid>("MapGrid").IsVisible));
        var lPin = Read(() => lMap.Pins.Single());
        Assert.Equal(("Van 1", 53.8008, -1.5491), (lPin.Label, lPin.Location.Latitude, lPin.Location.Longitude));
        Assert.Equal(53.8008, Read(() => lMap.VisibleRegion.Center.Latitude));

        // Picking Car 2 swaps the single pin rather than adding one.
        Phone.Pick("cmbDevices", "Car 2");
        Assert.Equal("Car 2", Api.SelectedDevice.Name);
        Assert.Equal(51.5014, Read(() => lMap.Pins.Single().Location.Latitude));

        // imgBack shows the device grid again and clears the selected device.
        Phone.Tap("imgBack");
        Assert.True(Read(() => lPage.FindByName<Grid>("DeviceGrid").IsVisible));
        Assert.Null(Api.SelectedDevice);
    }

    [Fact]
    public void AMoveOnTheServerMovesTheOpenDevicesMarker()
    {
        var lPage = LogIn();
        OpenDevice(lPage, "Van 1");

        // Changes the stored position and calls Changed so the server pushes the update; both the
        // pin and the region centre follow it.
        var lStored = Server.Store.Device(1);
        lStored["Lat"] = 53.9;
        lStored["Lon"] = -1.6;
        Server.Store.Changed(lStored).Wait();

        var lMap = lPage.FindByName<CMMap>("MainMap");
        Phone.WaitFor(() => lMap.Pins.Single().Location.Latitude == 53.9, "the marker to move");
        Assert.Equal(-1.6, Read(() => lMap.VisibleRegion.Center.Longitude));
    }

    [Fact]
    public void AnAccountInKilometresSeesSpeedsInKph()
    {
        // SpeedUnits 1 on account 101 makes speeds show in kph, both in the row label and in
        // SpeedStr of the opened device.
        Server.Store.Account(101)["Account"]["SpeedUnits"] = 1;
        var lPage = LogIn();

        var lRow = Phone.Row(lPage.FindByName<CollectionView>("lvwDevices"), Device("Van 1"));
        Assert.Contains("Van 1: Moving 55kph", Read(() => ((IVisualTreeElement)lRow).GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList()));

        OpenDevice(lPage, "Van 1");

        Assert.Equal("55kph", Api.SelectedDevice.SpeedStr);
    }

    [Fact]
    public void TheExtrasDrawerShowsTheDevicesReadings()
    {
        var lPage = LogIn();
        OpenDevice(lPage, "Van 1");

        Phone.Tap("imgExtras");

        Assert.True(Read(() => lPage.FindByName<ScrollView>("AuxScroll").IsVisible));
        // Each AuxDataModel's ToString gives the reading's label and value, such as the odometer
        // formatted with a thousands separator.
        var lShown = Read(() => ((IEnumerable<AuxDataModel>)lPage.FindByName<CollectionView>("ExtraData").ItemsSource).Select(x => x.ToString()).ToList());
        Assert.Equal(new[] { "Ignition: On", "Odometer: 12,450 mi" }, lShown);
    }

    [Fact]
    public void SatelliteIsSavedAndAppliedToTheMap()
    {
        var lPage = LogIn();
        OpenDevice(lPage, "Van 1");

        // Satellite is MapType.Hybrid on the control and MapTypeHybrid on the Google map, and the
        // choice is stored in the cache and in storage; imgStreet switches back.
        Phone.Tap("imgMapType");

        var lMap = lPage.FindByName<CMMap>("MainMap");
        Assert.Equal(MapType.Hybrid, Read(() => lMap.MapType));
        Assert.Equal(GoogleMap.MapTypeHybrid, ((CMMapHandler)lMap.Handler).Map.MapType);
        Assert.True(Api.Cache.Satellite);
        Assert.True(Api.Storage.LoadFromStorage().Result.Satellite);

        Phone.Tap("imgStreet");
        Assert.Equal(MapType.Street, Read(() => lMap.MapType));
    }

    [Fact]
    public void FencesShowAsTheirCircleOrOutlineAndHideAgain()
    {
        var lPage = LogIn();
        OpenDevice(lPage, "Van 1");

        // The first tap draws a 500 m circle, checked to three decimals, and a three-point
        // polygon; the second tap removes every map element and clears ShowFencesOnMap.
        Phone.Tap("imgFence");

        var lMap = lPage.FindByName<CMMap>("MainMap");
        var lCircle = Read(() => lMap.MapElements.OfType<Microsoft.Maui.Controls.Maps.Circle>().Single());
        Assert.Equal(500, lCircle.Radius.Meters, 3);
        Assert.Equal(3, Read(() => lMap.MapElements.OfType<Microsoft.Maui.Controls.Maps.Polygon>().Single().Geopath.Count));

        Phone.Tap("imgFence");
        Assert.Empty(Read(() => lMap.MapElements));
        Assert.False(Api.Cache.ShowFencesOnMap);
    }

    [Fact]
    public void TheRouteIsHandedToTheMapsApp()
    {
        var lPage = LogIn();
        OpenDevice(lPage, "Car 2");

        // The geo URI uses Car 2's latitude and longitude as both centre and query, and the route
        // flag is kept in the cache.
        Phone.Tap("imgRoute");

        Phone.WaitFor(() => Phone.Launched.Count == 1, "the maps app");
        Assert.Equal("geo:51.5014,-0.1419?q=51.5014,-0.1419", Phone.Launched[0]);
        Assert.True(Api.Cache.Route);
    }

    [Fact]
    public void ArmingAsksFirstThenTheServerArmsTheDevice()
    {
        var lPage = LogIn();
        OpenDevice(lPage, "Van 1");

        // The answer is queued before the tap raises the confirm dialog; the alert record shows
        // the device, the question and the answer chosen, and the server sets MotionAlarmEnabled
        // before the app shows the device armed.
        Phone.Answer(true);
        Phone.Tap("imgArm");

        Phone.WaitFor(() => Phone.Toasts.Contains("Please wait while the device is armed or disarmed"), "the toast");
        Assert.Equal("Van 1: Arm this device? -> Yes", Phone.Alerts.Single());
        Assert.True((bool)Server.Store.Device(1)["MotionAlarmEnabled"]);
        Phone.WaitFor(() => Api.SelectedDevice.IsArmEnabled, "the device to show as armed");
    }

    [Fact]
    public void AFailedCallShowsInTheBanner()
    {
        var lPage = LogIn();
        OpenDevice(lPage, "Van 1");
        // With the server stopped, the arm call fails and the message appears in lblBanner.
        Server.Stop().Wait();

        Phone.Answer(true);
        Phone.Tap("imgArm");

        var lBanner = lPage.FindByName<Label>("lblBanner");
        Phone.WaitFor(() => lBanner.IsVisible, "the banner");
        Assert.Equal("Failed to communicate with the server", Read(() => lBanner.Text));
    }

    [Fact]
    public void TappingAMarkerOpensItsInfoWindow()
    {
        var lPage = LogIn();
        OpenDevice(lPage, "Truck 3");
        var lHandler = (CMMapHandler)lPage.FindByName<CMMap>("MainMap").Handler;
        bool lClicked = false;
        // A handler on the pin's MarkerClicked proves the native click reached the MAUI pin.
        lHandler.MarkerMap.Single().Pin.MarkerClicked += (s, e) => lClicked = true;

        var lMarker = lHandler.Map.Markers.Single();
        lHandler.Map.ClickMarker(lMarker);

        Assert.True(lClicked);
        Assert.True(lMarker.IsInfoWindowShown);
        // The info window is a LinearLayout of TextViews holding the device name and its address.
        var lTexts = ((LinearLayout)lMarker.InfoWindow).Children.Cast<TextView>().Select(t => t.Text);
        Assert.Equal(new[] { "Truck 3", "Piccadilly, Manchester M1" }, lTexts);
    }

    [Fact]
    public void AllDevicesShowOnOneMap()
    {
        LogIn();

        Phone.Tap("imgAllDevices");

        var lPage = Phone.WaitForPage<FleetLocationPage>();
        var lMap = lPage.FindByName<MapsMap>("FleetMap");
        Phone.WaitFor(() => lMap.Pins.Count == 3, "the pins");
        Assert.Equal(new[] { "Car 2: The Mall, London SW1A", "Truck 3: Piccadilly, Manchester M1", "Van 1: Park Row, Leeds LS1" },
            Read(() => lMap.Pins.Select(p => p.Label + ": " + p.Address).ToList()));
        // The pins are added directly rather than bound through ItemsSource; each label plus
        // address pairs name and place, and a visible region is set.
        Assert.Null(Read(() => lMap.ItemsSource));
        Assert.NotNull(Read(() => lMap.VisibleRegion));
    }
}
