/*
 * Loads one day of a selected device's position history and shows it on a map, as a report list
 * and as per-journey summaries. Confirming a date in the picker calls GetHistory. GetHistory
 * fetches the day through the API, fills HistoryData, the journey list and the summary labels, and
 * in its finally block calls UpdateMapHistory, which rebuilds the pins, the route line and the
 * visible region. Picking a row in lvwJourneys goes through LvwJourneys_SelectionChanged into
 * SelJourney, which swaps HistoryData for that journey's waypoints and redraws. The shared fields
 * lJourney (the pending pick) and mJourney (the journey on show) link these two methods.
 * IsStartStopOnly filters both paths, and the toolbar taps switch the map type, fences, and map or
 * report view.
 */
using TeltaBex.Controls;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Maps;
using Microsoft.Maui.Controls.Xaml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Maui.Devices.Sensors;

namespace TeltaBex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FleetHistoryPage : ContentPage
    {
        /// <summary>
        /// True while the map shows Hybrid imagery; it also chooses which icon App.SatelliteBase64
        /// returns for the map-type button.
        /// </summary>
        bool mSatellite;
        /// <summary>
        /// Whether fences are drawn; Fences_Tapped flips it and LoadPage uses it to pick the
        /// starting fence icon.
        /// </summary>
        bool mShowFences;
        /// <summary>
        /// The day's journey overviews as last loaded by GetHistory.
        /// </summary>
        Journeyoverview[] mJournies;
        /// <summary>
        /// The journey whose waypoints are on show, or null for the whole day; SelJourney compares
        /// the new pick against it to avoid reloading the same journey.
        /// </summary>
        Journeyoverview mJourney;
        /// <summary>
        /// Set by dtpHistory_DateSelected to the date that handler loads.
        /// </summary>
        DateTime SelDate;
        /// <summary>
        /// UpdateMapHistory reads this to limit pins to Start and Stop waypoints; the route line
        /// still passes through every point.
        /// </summary>
        bool mStartStopOnly;
        /// <summary>
        /// Assigning a new list raises PropertyChanged for bindings on the page; Clear and Add on
        /// the existing list do not raise it.
        /// </summary>
        public List<CMMarker> Pins { get { return _pins; } set { _pins = value; OnPropertyChanged(nameof(Pins)); } }
        List<CMMarker> _pins = new List<CMMarker>();
        /// <summary>
        /// The waypoints on show. GetHistory and SelJourney replace it with a new list, and it
        /// feeds both lvwHistory and UpdateMapHistory.
        /// </summary>
        public List<Data> HistoryData { get; set; } = new List<Data>();

        /// <summary>
        /// The journey picked in the list and waiting for SelJourney to apply it; null asks
        /// SelJourney to show the whole day again.
        /// </summary>
        Journeyoverview lJourney;


        public FleetHistoryPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            // LoadPage has no await, so it runs to completion before the constructor returns, and
            // it catches its own exceptions.
            LoadPage();
        }

        /// <summary>
        /// Wires every tap and picker event, sets the starting map region and button icons, and
        /// shows or hides the journey panel according to the login's replay setting.
        /// </summary>
        async void LoadPage()
        {
            TapGestureRecognizer tgr = new TapGestureRecognizer();
            try
            {
      
                   // Bindings on the map, such as Pins, resolve against this page.
                   HistoryMap.BindingContext = this;

                    tgr = new TapGestureRecognizer();
                    tgr.Tapped += Report_Tapped;
                    imgReport.GestureRecognizers.Add(tgr);

                    tgr = new TapGestureRecognizer();
                    tgr.Tapped += Replay_Tapped;
                    imgReplay.GestureRecognizers.Add(tgr);

                    tgr = new TapGestureRecognizer();
                    tgr.Tapped += MapType_Tapped;
                    imgMapType.GestureRecognizers.Add(tgr);

                    tgr = new TapGestureRecognizer();
                    tgr.Tapped += Fences_Tapped;
                    // The icon comes from the current flag, which is still false at load, so the
                    // fence button starts in its "off" state.
                    imgFence.Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(App.FenceBase64(mShowFences))); });
                    imgFence.GestureRecognizers.Add(tgr);

                // A fixed starting centre with a 150-mile radius holds until a day's history sets
                // the region; the move is queued on the dispatcher rather than run inline.
                Microsoft.Maui.Devices.Sensors.Location position = new Microsoft.Maui.Devices.Sensors.Location(53.87369, -1.680908);
                Dispatcher.Dispatch(() => { HistoryMap.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromMiles(150))); });

                imgMapType.Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(App.SatelliteBase64(mSatellite))); });

                HistoryMap.IsReplayMap = true;

                // With replay journeys allowed, tapping any of the summary labels or the list
                // header toggles the journey list, and a selection drives SelJourney; otherwise
                // row 2 of HistoryGrid collapses to zero height so the journey panel takes no
                // space.
                if (App.Instance.Api.CurrentLogin.ShowReplayJourneys)
                {
                    tgr = new TapGestureRecognizer();
                    tgr.Tapped += Header_Tapped;
                    lblAvgSpeed.GestureRecognizers.Add(tgr);
                    // One recognizer instance serves all four controls, so every one of them fires
                    // Header_Tapped.
                    lblMaxSpeed.GestureRecognizers.Add(tgr);
                    lblTotalDistance.GestureRecognizers.Add(tgr);
                    ListHeader.GestureRecognizers.Add(tgr);
                    lvwJourneys.SelectionChanged += LvwJourneys_SelectionChanged;
                    // Each journey row is built by JourneyRowTemplate, which receives this page.
                    lvwJourneys.ItemTemplate = new DataTemplate(() => new JourneyRowTemplate(this).LoadDataTemplate());
                }
                else
                {
                    HistoryGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Absolute);
                }
                    dtpHistory.DateSelected += DtpHistory_DateSelected;
                    // Opens the picker whenever its handler changes, which includes its first
                    // attachment, so the date picker pops up as the page is shown.
                    dtpHistory.HandlerChanged += DtpHistory_HandlerChanged; ;
                    // Confirming a date reloads the history from the server for that date.
                    dtpHistory.OkPressed += DtpHistory_OkPressed;
                    dtpHistory.Unfocused += DtpHistory_Unfocused;

                
            }
            catch (Exception ex)
            {
                // Not awaited; ErrorHandler only shows a toast when the cached Debug flag is on.
                ErrorHandler(ex.Message + " while loading replay map");
            }
        }

        private void DtpHistory_Unfocused(object? sender, FocusEventArgs e)
        {
          
        }


        /// <summary>
        /// Clears the list selection and the pending pick, so SelJourney takes its null branch and
        /// re-shows the whole day held on the device. The cleared SelectedItem triggers
        /// SelectionChanged, which returns early on null.
        /// </summary>
        private async void OnItemTapped(object sender, EventArgs e)
        {
            lvwJourneys.SelectedItem = null;
            lJourney = null;
           await  SelJourney();
            
        }

        private void DtpHistory_OkPressed(object? sender, DateChangedEventArgs e)
        {
            // Reads the picker's nullable Date directly, so the picker is expected to hold a value
            // by the time OK is pressed.
            GetHistory(dtpHistory.Date.Value);
        }
        private void DtpHistory_HandlerChanged(object? sender, EventArgs e)
        {
            dtpHistory.Open();
        }

        private void DtpHistory_DateSelected(object? sender, DateChangedEventArgs e)
        {
          
        }

        /// <summary>
        /// Collapses or expands the journey list. When collapsed, the list row gets zero height and
        /// the panel shrinks to 65 units, enough for the summary header. When expanded, the list
        /// takes the remaining star space inside a 375-unit panel.
        /// </summary>
        private void Header_Tapped(object? sender, EventArgs e)
        {
            if (lvwJourneys.IsVisible == true)
            {
                lvwJourneys.IsVisible = false;
                JourneyGrid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Absolute);
                HistoryGrid.RowDefinitions[2].Height = new GridLength(65, GridUnitType.Absolute);
            }
            else
            {
                lvwJourneys.IsVisible = true;
                JourneyGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                HistoryGrid.RowDefinitions[2].Height = new GridLength(375, GridUnitType.Absolute);
            }
        }

        void MapType_Tapped(object? sender, EventArgs e)
        {
            try
            {
                // The flag is flipped first, so both the map type and the icon below follow the
                // new state.
                mSatellite = !mSatellite;
                if (mSatellite)
                {
                    HistoryMap.MapType = MapType.Hybrid;
                }
                else
                {
                    HistoryMap.MapType = MapType.Street;
                }
                imgMapType.Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(App.SatelliteBase64(mSatellite))); });

            }
            catch (Exception ex)
            {
                // Unlike this page's own ErrorHandler, this goes to the API's handler with a
                // General log type.
                App.Instance.Api.ErrorHandler(ex.Message + " occurred while attempting to change map type", LogItemTypeEnum.General);
            }

        }


        void Fences_Tapped(object? sender, EventArgs e)
        {
            // The flag and the fences drawn change together, so the icon matches the map.
            mShowFences = !mShowFences;
            HistoryMap.DrawFences(mShowFences ? App.Instance.Api.Fences : null);
            imgFence.Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(App.FenceBase64(mShowFences))); });
        }

        /// <summary>
        /// Swaps the map and its map-only buttons for the report list. Only the button leading back
        /// to the other view stays visible; Replay_Tapped is the exact inverse and must stay in
        /// step with it.
        /// </summary>
        private void Report_Tapped(object sender, EventArgs e)
        {
            HistoryMap.IsVisible = false;
            imgMapType.IsVisible = false;
            imgFence.IsVisible = false;
            lvwHistory.IsVisible = true;
            imgReplay.IsVisible = true;
            imgReport.IsVisible = false;

        }

        private void Replay_Tapped(object sender, EventArgs e)
        {
            HistoryMap.IsVisible = true;
            imgMapType.IsVisible = true;
            imgFence.IsVisible = true;
            lvwHistory.IsVisible = false;
            imgReport.IsVisible = true;
            imgReplay.IsVisible = false;
        }

        private async void Back_Tapped(object? sender, EventArgs e)
        {
            // Closes this page by popping the top modal page.
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// GetHistory is async void, so it runs only up to its first await before SelDate is set.
        /// </summary>
        private void dtpHistory_DateSelected(object sender, DateChangedEventArgs e)
        {
            GetHistory(e.NewDate.Value);
            SelDate = e.NewDate.Value;
        }

        /// <summary>
        /// Clears the map, then builds one marker per waypoint that passes the pin filter and one
        /// orange-red route line through all waypoints. It then fits the view to their bounding
        /// box. It returns true whenever it reaches its end, even after a caught error.
        /// </summary>
        public async Task<bool> UpdateMapHistory()
        {
            double centreLat;
            double centreLng;
            var routeLine = new Microsoft.Maui.Controls.Maps.Polyline();


            HistoryMap.SetAsHistory();

            List<Microsoft.Maui.Devices.Sensors.Location> path = new List<Microsoft.Maui.Devices.Sensors.Location>();


          // The box starts inverted so that the first point sets all four edges. With no points
          // the sentinels remain, and the Count check further down skips the region move.
          double southLat = double.MaxValue, 
          northLat= double.MinValue, 
          westLon= double.MaxValue,
          eastLon= double.MinValue;

        double maxDistanceInKM = 1;

            try
            {
                HistoryMap.MapElements.Clear();
                HistoryMap.Clear();
                HistoryMap.ClearAccuracies();
                if (HistoryMap != null)
                {
                    Pins.Clear();
                    if (HistoryData != null)
                    {

                        string lDistUnits = App.Instance.Api.DistanceUnits;

                        foreach (Data item in HistoryData)
                        {
                            // Only the pin is filtered; the point is still added to the path and
                            // the bounds, so the line and the zoom cover the whole set. For
                            // example, with mStartStopOnly on and Start, Position, Stop waypoints,
                            // only two pins are drawn, but the line has three points.
                            if (!mStartStopOnly || item.msgtype == MessageType.Start || item.msgtype == MessageType.Stop)
                            {
                                CMMarker p = new CMMarker()
                                {
                                    Location = new Microsoft.Maui.Devices.Sensors.Location()
                                    {
                                        Latitude = item.Lat,
                                        Longitude = item.Lon
                                    },
                                    Label = item.msgtype.ToString() + " - " + item.PositionAt + " - " + item.SpeedStr
                                };
                                // The marker keeps the waypoint's Location as its address.
                                p.Address = item.Location;

                                // Each known event type has its own icon. InTransit and Position
                                // use the waypoint's own heading image, and any other type falls
                                // back to App.PositionBase64.
                                switch (item.msgtype)
                                {
                                    case MessageType.Start:
                                        p.Image = Convert.FromBase64String(App.StartBase64);
                                        break;
                                    case MessageType.Stop:
                                        p.Image = Convert.FromBase64String(App.StopBase64);
                                        break;
                                    case MessageType.Idle:
                                        p.Image = Convert.FromBase64String(App.IdleBase64);
                                        break;
                                    case MessageType.HeartBeat:
                                        p.Image = Convert.FromBase64String(App.HeartbeatBase64);
                                        break;
                                    case MessageType.HarshA:
                                        p.Image = Convert.FromBase64String(App.HarshABase64);
                                        break;
                                    case MessageType.HarshB:
                                        p.Image = Convert.FromBase64String(App.HarshBBase64);
                                        break;
                                    case MessageType.HarshC:
                                        p.Image = Convert.FromBase64String(App.HarshCBase64);
                                        break;
                                    case MessageType.PluggedIn:
                                        p.Image = Convert.FromBase64String(App.PluggedInBase64);
                                        break;
                                    case MessageType.Unplugged:
                                        p.Image = Convert.FromBase64String(App.UnpluggedBase64);
                                        break;
                                    case MessageType.InTransit:
                                    case MessageType.Position:
                                        p.Image = Convert.FromBase64String(item.HeadingBase64);
                                        break;
                                    default:
                                        p.Image = Convert.FromBase64String(App.PositionBase64);
                                        break;
                                }
                                Pins.Add(p);
                            }

                            path.Add(new Microsoft.Maui.Devices.Sensors.Location() { Latitude = item.Lat, Longitude = item.Lon });

                            // Grow the bounding box to include this point.
                            southLat = Math.Min(item.Lat, southLat);
                            northLat = Math.Max(item.Lat, northLat);
                            westLon = Math.Min(item.Lon, westLon);
                            eastLon = Math.Max(item.Lon, eastLon);
                        }

                        // Mid point of the rectangle formed by the coordinates
                        centreLat = (northLat + southLat) / 2;
                        centreLng = (westLon + eastLon) / 2;


                        routeLine = new Microsoft.Maui.Controls.Maps.Polyline();

                        routeLine.StrokeColor = Colors.OrangeRed;
                        routeLine.StrokeWidth = 5;

                        foreach (var item in path)
                        {
                            routeLine.Geopath.Add(item);
                        }
                        HistoryMap.MapElements.Add(routeLine);

                        // Work out how far out the Kilometers will need to be to ensure all points are visible
                        double centreToNorthWest = CMMap.GetDistance(centreLat, centreLng, northLat, westLon);
                        double centreToNorthEast = CMMap.GetDistance(centreLat, centreLng, northLat, eastLon);
                        double centreToSouthWest = CMMap.GetDistance(centreLat, centreLng, southLat, westLon);
                        double centreToSouthEast = CMMap.GetDistance(centreLat, centreLng, southLat, eastLon);
                        // The radius is the largest centre-to-corner distance plus a 20% margin.
                        // For example, corners 10 km away give a 12 km radius.
                        maxDistanceInKM = Math.Max(centreToNorthWest, Math.Max(centreToNorthEast, Math.Max(centreToSouthWest, centreToSouthEast))) * 1.2;

                        if (HistoryData.Count > 0)
                        {
                            // A single point, or points all at one place, gives a zero distance,
                            // so the radius falls back to 1 km and the map still zooms.
                            if (maxDistanceInKM == 0)
                            {
                                maxDistanceInKM = 1;
                            }

                            Dispatcher.Dispatch(() => { HistoryMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Microsoft.Maui.Devices.Sensors.Location(centreLat, centreLng), Distance.FromKilometers(maxDistanceInKM))); });
                                    }
                        else
                        {
                            // No points were given, so no region move is made, and the route line
                            // added above is empty.
                            await App.MakeToast("No history data", ToastDuration.Short);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                await ErrorHandler(ex.Message + " occurred while drawing the history");
            }
    

            // Runs after the try block, so map objects are drawn even after a caught error.
            HistoryMap.DrawMapObjects();

            // The journey summary panel is shown once any history has been drawn.
            JourneyGrid.IsVisible = true;

      

            return true;
        }

        /// <summary>
        /// Returns App.HeadingBase64 for any heading value.
        /// </summary>
        public string HeadingImg(double Heading) {
            return App.HeadingBase64;
        }

        /// <summary>
        /// Resets the page's lists. Unless Clear is set, it fetches the day through the API, then
        /// reads the device's first Journeys entry as the day overview. The finally block turns off
        /// the spinner and starts UpdateMapHistory without awaiting it, also on the early "no
        /// history" return, so the map is cleared in that case too.
        /// </summary>
        async void GetHistory(DateTime ForDate, bool Clear = false)
      {
            try
            {
                Loading.IsRunning = true;
                bool lRetVal = false;
                DayOverview lOverview;

                // HistoryData gets a new empty list, so a missing device or a failed call leaves
                // nothing to draw.
                HistoryData = new List<Data>();
                Pins.Clear();
                // Clearing SelectedItem triggers LvwJourneys_SelectionChanged, which returns at
                // once for null.
                lvwJourneys.ItemsSource = null;
                lvwJourneys.SelectedItem = null;
                lvwHistory.ItemsSource = null;

                CMDevice lDevice = App.Instance.Api.SelectedDevice;
                if (lDevice != null)
                {
                    // When Clear is true the server call is skipped and the waypoints already held
                    // on the device are re-filtered. The whole-day button passes true.
                    if (!Clear)
                    {
                        // Api.Journeys reports success as a bool; only a true result, or Clear,
                        // lets the device's Journeys be read below.
                        lRetVal = await App.Instance.Api.Journeys(lDevice, ForDate);
                    }

                    if (lRetVal || Clear)
                    {

                        // Only the first entry is checked, since the rest of the method reads only
                        // that one day overview.
                        if (lDevice.Journeys == null || lDevice.Journeys.Length == 0 || lDevice.Journeys[0].AllWaypoints.Count == 0)
                        {
                            lblAvgSpeed.Text = "Avg Speed: -";
                            lblMaxSpeed.Text = "Max Speed: -";
                            lblTotalDistance.Text = "Total Distance: -";
                            await App.MakeToast("No history found for selected date", ToastDuration.Short);
                            return;
                        }

                        if (IsStartStopOnly)
                        {
                            // Start/Stop filtering also re-sorts by dt; the unfiltered path keeps
                            // the order the device holds.
                            HistoryData = lDevice.Journeys[0].AllWaypoints.Where(x => x.msgtype == MessageType.Start || x.msgtype == MessageType.Stop).OrderBy(x => x.dt).ToList();
                        }
                        else
                        {
                            HistoryData = lDevice.Journeys[0].AllWaypoints.ToList();
                        }
                        lvwHistory.ItemsSource = HistoryData;

                        lOverview = lDevice.Journeys[0];

                        mJournies = lOverview.JourneyOverview;
                                lvwJourneys.ItemsSource = lOverview.JourneyOverview;

                        // Mileage is treated as miles and converted for other units, e.g. 10 miles
                        // shows "Total Distance: 16.09km".
                        if (App.Instance.Api.DistanceUnits == "mi")
                        {
                            lblTotalDistance.Text = "Total Distance: " + lOverview.Mileage.ToString("0.00") + "miles";
                        }
                        else
                        {
                            lblTotalDistance.Text = "Total Distance: " + (lOverview.Mileage * 1.60934).ToString("0.00") + "km";
                        }
                        if (App.Instance.Api.SpeedUnits == "mph")
                        {
                            // N0 rounds to whole numbers; in kph mode 30.4 mph becomes 48.92 and
                            // shows as "49kph".
                            lblAvgSpeed.Text = "Avg Speed: " + lOverview.AvgSpeed.ToString("N0") + "mph";
                            lblMaxSpeed.Text = "Max Speed: " + lOverview.MaxSpeed.ToString("N0") + "mph";
                        }
                        else
                        {
                            lblAvgSpeed.Text = "Avg Speed: " + (lOverview.AvgSpeed * 1.60934).ToString("N0") + "kph";
                            lblMaxSpeed.Text = "Max Speed: " + (lOverview.MaxSpeed * 1.60934).ToString("N0") + "kph";
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                await ErrorHandler(ex.Message + " occurred while loading the history");
            }
            finally
            {
                Loading.IsRunning = false;
                UpdateMapHistory();
            }
        }


        /// <summary>
        /// Set by Switch_Toggled and read by GetHistory and SelJourney when building HistoryData;
        /// the pin filter in UpdateMapHistory reads mStartStopOnly instead.
        /// </summary>
        public bool IsStartStopOnly { get; set; }


        /// <summary>
        /// With a pending pick that differs from the shown journey, it loads that journey's
        /// waypoints and summary, then redraws. With the same journey, it only redraws. With no
        /// pick, it reloads the whole day from the device without a server call.
        /// </summary>
        public async Task<bool> SelJourney()
        {
            try
            {
                if (lJourney != null)
                {
                    if (lJourney != mJourney)
                    {
                        HistoryMap.Clear();
                        if (lJourney.Waypoints.Count > 0)
                        {
                            // Same filter-and-sort rule as GetHistory, applied to this journey's
                            // waypoints.
                            if (IsStartStopOnly)
                            {
                                HistoryData = lJourney.Waypoints.Where(x => x.msgtype == MessageType.Start || x.msgtype == MessageType.Stop).OrderBy(x => x.dt).ToList();
                            }
                            else
                            {
                                HistoryData = lJourney.Waypoints.ToList();
                            }
                            lvwHistory.ItemsSource = HistoryData;
                        }

                        if (App.Instance.Api.SpeedUnits == "mph")
                        {
                            // This branch prints the raw speed with default formatting and appends
                            // the SpeedUnits text itself, rather than a fixed unit word.
                            lblAvgSpeed.Text = "Avg Speed: " + lJourney.AvgSpeed.ToString() + App.Instance.Api.SpeedUnits;
                            lblMaxSpeed.Text = "Max Speed: " + lJourney.MaxSpeed.ToString() + App.Instance.Api.SpeedUnits;
                        }
                        else
                        {
                            // Converts the speed and rounds it, e.g. 40 becomes 64.37 and shows as
                            // "64" followed by SpeedUnits.
                            lblAvgSpeed.Text = "Avg Speed: " + (lJourney.AvgSpeed * 1.60934).ToString("N0") + App.Instance.Api.SpeedUnits;
                            lblMaxSpeed.Text = "Max Speed: " + (lJourney.MaxSpeed * 1.60934).ToString("N0") + App.Instance.Api.SpeedUnits;

                        }

                        if (App.Instance.Api.DistanceUnits == "mi")
                        {
                            lblTotalDistance.Text = "Total Distance: " + lJourney.Mileage.ToString("0.00") + App.Instance.Api.DistanceUnits;
                        }
                        else
                        {
                            // Same 1.60934 conversion as the day summary, with two decimals, e.g.
                            // 5 becomes "8.05" followed by DistanceUnits.
                            lblTotalDistance.Text = "Total Distance: " + (lJourney.Mileage * 1.60934).ToString("0.00") + App.Instance.Api.DistanceUnits;
                        }

                        // Remember what is on show, so a repeat of the same pick skips the reload
                        // above.
                        mJourney = lJourney;

                    }

                }
                else
                {
                    // With no journey selected, the journey is forgotten and the day held on the
                    // device is shown again with its summary; GetHistory redraws the map.
                    mJourney = null;
                    // Not awaited, so SelJourney returns true while the reload is still running.
                    GetHistory(dtpHistory.Date.Value, true);
                    return true;
                }
                // Reached for a new pick and for a repeat of the shown journey, so both redraw the
                // map.
                await UpdateMapHistory();
            }
            catch (Exception ex)
            {
                await ErrorHandler(ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Turns a list selection into a pending pick in lJourney. Selecting the journey that is
        /// already pending clears the pick, so SelJourney falls back to the whole day. It always
        /// ends by calling SelJourney, also after a caught error.
        /// </summary>
        private async void LvwJourneys_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CMDevice lDevice = App.Instance.Api.SelectedDevice;
            try
            {

                // Clearing the selection (GetHistory, the whole-day button) is not a journey pick.
                if (lvwJourneys.SelectedItem == null)
                {
                    return;
                }
                // The report list is emptied here; SelJourney fills it again from the chosen
                // journey.
                lvwHistory.ItemsSource = null;

                // Only Journeyoverview items change the pick; any other item leaves lJourney as it
                // was.
                if (lvwJourneys.SelectedItem is Journeyoverview)
                {
                    if (lJourney == null)
                    {
                        lJourney = (Journeyoverview)lvwJourneys.SelectedItem;
                    }
                    else if (lJourney != null && lJourney != (Journeyoverview)lvwJourneys.SelectedItem)
                    {
                        lJourney = (Journeyoverview)lvwJourneys.SelectedItem;
                    }
                   
                    
                    else if (lJourney != null && lJourney == (Journeyoverview)lvwJourneys.SelectedItem)
                    {
                        lJourney = null;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex.Message);
            }
            await SelJourney();

        }

        private void LvwJourneys_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
       

        }

    

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
        
        }

        private void DtpDate_Focused(object sender, FocusEventArgs e)
        {
           
        }

        private void ContentPage_Focused(object sender, FocusEventArgs e)
        {
          
        }

        private void ContentPage_Unfocused(object sender, FocusEventArgs e)
        {
         
        }


        /// <summary>
        /// Updates the filter label and flag, then fetches the picker's date again from the server
        /// rather than re-filtering the data already held.
        /// </summary>
        private void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            lblFilter.Text = e.Value ? "Start/Stop" : "All";
            IsStartStopOnly = e.Value;
            GetHistory(dtpHistory.Date.Value);
        }

        private async void ContentPage_Disappearing(object sender, EventArgs e)
        {
    
        }

        /// <summary>
        /// Shows the message as a long toast only when the cached Debug flag is on; otherwise
        /// nothing is shown. It returns true in both cases.
        /// </summary>
        async Task<bool> ErrorHandler(string Message)
        {

            if (App.Instance.Api.Cache.Debug)
            {
                await  App.MakeToast(Message, ToastDuration.Long);
            }
      
            return true;
        }
    }
}
