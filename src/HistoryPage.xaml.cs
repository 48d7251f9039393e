using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Graphics;
using System.Diagnostics;
using TeltaBex.Classes;
using TeltaBex.Models;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using CommunityToolkit.Maui.Views;

namespace TeltaBex
{
    public partial class FleetHistoryPage : ContentPage
    {
        string address;
        public ObservableCollection<HistoryViewModel> History { get; } = new();
        public ObservableCollection<string> Categories { get; } = new();
        public ObservableCollection<HistoryViewModel> FilteredHistory { get; } = new();

        public ObservableCollection<JourneyViewModel> Journeys { get; } = new();

        int mapZoom;
        private bool mapActive = true;
        private HistoryViewModel? selectedHistoryItem;

        private Spinner spinner;

        CancellationTokenSource cts;

        public FleetHistoryPage(Spinner spinner)
        {
            this.spinner = spinner;
            InitializeComponent();

            // The limit is refreshed in OnAppearing too, so a page kept alive past midnight still
            // allows the new day.
            this.dtpHistory.MaximumDate = DateTime.UtcNow;
        }

        protected async override void OnAppearing()
        {
            if (dtpHistory != null)
                dtpHistory.MaximumDate = DateTime.UtcNow;

            base.OnAppearing();

            // A new source is created on every appearance. OnDisappearing cancels it, which stops
            // the request and the delay in GetData.
            cts = new CancellationTokenSource();

            imgdesel.IsVisible = false;
            Loading.IsRunning = false;
            JourneyGrid.IsVisible = false;

            mapZoom = 13;
            mapActive = true;

            await GetData(cts.Token);
        }

        protected override void OnDisappearing()
        {
            cancel();

            base.OnDisappearing();
        }

        private void cancel()
        {
            if (cts == null)
                return;

            cts.Cancel();
        }

        /// <summary>
        /// The message goes to the debug log only when a source is given. The alert is always
        /// shown.
        /// </summary>
        private Task ShowError(string message, string? source = null)
        {
            if (!string.IsNullOrEmpty(source))
                Debug.WriteLine(source + ": " + message);

            return DisplayAlert("Error", message, "OK");
        }

        async Task GetData(CancellationToken ct)
        {
            try
            {
                // A cancel during this 100 ms pause ends the load before any collection is
                // cleared, so the previous results stay in place.
                await Task.Delay(100, ct);
            }
            catch (TaskCanceledException ex)
            {
                return;
            }

            if (ct.IsCancellationRequested)
                return;

            History.Clear();
            Categories.Clear();
            FilteredHistory.Clear();

            if (AuthToken == null || AuthToken == "")
            {
                await ShowError("You are not logged in");
                return;
            }

            // The spinner is hidden at the end of the load and on the cancelled-send and
            // null-result returns.
            spinner.IsVisible = true;
            spinner.IsRunning = true;

            // The picker's limit uses UtcNow, so a picked date past the current UTC time is pulled
            // back to it.
            if (dtpHistory.Date > DateTime.UtcNow)
                dtpHistory.Date = DateTime.UtcNow;

            DateTime startOfDay = dtpHistory.Date.Date;
            // The range covers the whole picked day. It starts at 00:00:00 and ends one tick
            // before the next midnight, which the query format sends as 23:59:59.
            DateTime endOfDay = startOfDay.AddDays(1).AddTicks(-1);

            // "All" is the label's default text in the XAML. Any other text is sent as the
            // registration filter.
            bool filterByVehicle = lblFilter.Text != "All";

            var request = new HttpRequestMessage(HttpMethod.Get, $"/api/mobile/UserData/GetHistory?StartDate={startOfDay:yyyy-MM-ddTHH:mm:ss}&EndDate={endOfDay:yyyy-MM-ddTHH:mm:ss}" + (filterByVehicle ? $"&registration={lblFilter.Text}" : ""));
            request.Headers.Add("Authorization", $"Bearer {AuthToken}");

            HttpResponseMessage response;
            try
            {
                response = await client.SendAsync(request, ct);
            }
            catch (OperationCanceledException ex)
            {
                spinner.IsVisible = false;
                spinner.IsRunning = false;
                return;
            }

            var stream = await response.Content.ReadAsStreamAsync(ct);

            IEnumerable<History> result;
            try
            {
                result = await System.Text.Json.JsonSerializer.DeserializeAsync<IEnumerable<History>>(stream, options, ct);
            }
            catch (TaskCanceledException ex)
            {
                // Only a cancellation not raised through the exception's own token is reported.
                // The page's own cancel returns silently.
                if(ex.CancellationToken != null && !ex.CancellationToken.IsCancellationRequested)
                    await ShowError("Error: " + ex.Message, "GetData.TaskCanceledException");
                return;
            }

            if (result == null)
            {
                spinner.IsVisible = false;
                spinner.IsRunning = false;

                return;
            }

            // Distinct group names are added in ascending order.
            var categories = result.Select(x => x.groupname).Distinct();
            foreach (var category in categories.OrderBy(x => x))
                Categories.Add(category);

            foreach (var row in result)
            {
                var p = new HistoryViewModel
                {
                    Registration = row.registration,
                    Latitude = row.Latitude,
                    Longitude = row.Longitude,
                    Address = row.Address ?? "No Address",
                    GPSTime = row.GPSTime,
                    Speed = (int)row.Speed,
                    Description = row.Description,
                    CategoryGroup = row.groupname
                };
                // Both collections receive the same view model instances.
                History.Add(p);
                FilteredHistory.Add(p);
            }

            // Records are added before the status is checked. A 401 returns before the timeline
            // and map steps.
            if (response.IsSuccessStatusCode)
            {
                if (History.Count == 0)
                    await ShowError("No records found");
            }
            else
            {
                History.Clear();
                Journeys.Clear();

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await ShowError("Session expired");
                    return;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    await ShowError(response.ReasonPhrase ?? "");
                else
                    await ShowError("Failed to retrieve History");
            }

            Journeys.Clear();

            // Journey timeline state for one load. sawStart flips on each geofence or zone
            // crossing, sawIgnitionOn gates the harsh-driving events, sawMoving marks whether
            // journeyStartTime has been taken, and sawIgnitionOff decides whether a stop gets its
            // own entry.
            DateTimeOffset journeyStartTime = DateTimeOffset.MinValue;
            DateTimeOffset journeyEndTime = DateTimeOffset.MinValue;

            bool sawIgnitionOn = false, sawStart = false, sawMoving = false, sawIgnitionOff = false;

            void sawJourneyStart(DateTimeOffset time)
            {
                sawStart = true;
                journeyStartTime = time;
            }

            void sawJourneyEnd(DateTimeOffset time)
            {
                sawStart = false;
                journeyEndTime = time;
            }

            foreach (var history in result)
            {
                // A record counts as moving when its GPSTime is later than
                // DateTimeOffset.MinValue. Every report under a moving record takes that record's
                // position and time.
                var IsMoving = history.GPSTime > DateTimeOffset.MinValue;
                // journeyStartTime is taken from the first moving record, and again only after
                // IS_STOPPED has cleared sawMoving.
                if(IsMoving && !sawMoving)
                {
                    journeyStartTime = history.GPSTime;
                    sawMoving = true;
                }

                foreach (var report in history.reports)
                {
                    if (IsMoving)
                    {
                        var j = new JourneyViewModel();
                        j.Latitude = history.Latitude;
                        j.Longitude = history.Longitude;
                        j.Address = report.Address;
                        j.Description = report.Description;
                        j.GPSTime = history.GPSTime;
                        j.Speed = report.Speed;

                        if (report.Code == (int)ReportTypeBase.COMBINED_IGN_ON)
                        {
                            sawIgnitionOn = true;
                            j.Event = "Ignition On";

                        }
                        else if (report.Code == (int)ReportTypeBase.COMBINED_IGN_OFF)
                        {
                            sawIgnitionOff = true;
                            j.Event = "Ignition Off";
                        }

                        else if (report.Code == (int)ReportTypeBase.GEOFENCE_IN)
                        {
                            //if it seen a start it's a stop, otherwise it's the start (this shouldn't happen)
                            if(sawStart)
                            {
                                // Crossings alternate between start and stop whatever their kind.
                                // For example, POI_IN, GEOFENCE_OUT, POI_OUT gives "Zone (Start)",
                                // "Stop", "Zone (Start)".
                                sawJourneyEnd(report.GPSTime);

                                j.Event = $"Stop";


                            }
                            else
                            {

                                sawJourneyStart(report.GPSTime);
                                j.Event = $"Geofence (Start) {report.Description}";
                            }
                        }
                        else if (report.Code == (int)ReportTypeBase.GEOFENCE_OUT)
                        {
                            //if it seen a start it's a stop, otherwise it's the start (this shouldn't happen)
                            if (sawStart)
                            {
                                sawJourneyEnd(report.GPSTime);

                                j.Event = $"Stop";


                            }
                            else
                            {

                                sawJourneyStart(report.GPSTime);
                                j.Event = $"Geofence (Start) {report.Description}";
                            }
                        }

                        else if (report.Code == (int)ReportTypeBase.POI_IN)
                        {
                            //if it seen a start it's a stop, otherwise it's the start (this shouldn't happen)
                            if (sawStart)
                            {
                                sawJourneyEnd(report.GPSTime);

                                j.Event = $"Stop";


                            }
                            else
                            {

                                sawJourneyStart(report.GPSTime);
                                j.Event = $"Zone (Start) {report.Description}";
                            }

                        }
                        else if (report.Code == (int)ReportTypeBase.POI_OUT)
                        {
                            //if it seen a start it's a stop, otherwise it's the start (this shouldn't happen)
                            if (sawStart)
                            {
                                sawJourneyEnd(report.GPSTime);

                                j.Event = $"Stop";


                            }
                            else
                            {

                                sawJourneyStart(report.GPSTime);
                                j.Event = $"Zone (Start) {report.Description}";
                            }

                        }

                        else if (report.Code == (int)ReportTypeBase.COMBINED_CORNERING)
                        {
                            //only count it if seen Ignition On
                            if (sawIgnitionOn)
                            {
                                // sawIgnitionOn is never cleared in this method, so one Ignition
                                // On anywhere earlier in the day enables every later harsh-driving
                                // event.
                                sawMoving = true;
                                j.Event = "Cornering";
                            }
                        }
                        else if (report.Code == (int)ReportTypeBase.COMBINED_ACCELERATION)
                        {
                            //only count it if seen Ignition On
                            if (sawIgnitionOn)
                            {
                                sawMoving = true;
                                j.Event = "Acceleration";
                            }
                        }
                        else if (report.Code == (int)ReportTypeBase.COMBINED_BRAKE)
                        {
                            //only count it if seen Ignition On
                            if (sawIgnitionOn)
                            {
                                sawMoving = true;
                                j.Event = "Brake";
                            }
                        }
                        // Only codes listed in journeyEvents reach the timeline. A moving report
                        // with any other code builds a view model that is then dropped.
                        if (journeyEvents.Contains(report.Code))
                        {
                            Journeys.Add(j);
                        }
                    }
                    else //stopped
                    {
                        // While stopped, only Ignition On and IS_STOPPED produce timeline entries
                        // or change state.
                        if (report.Code == (int)ReportTypeBase.COMBINED_IGN_ON)
                        {
                            sawIgnitionOn = true;

                            var j = new JourneyViewModel();
                            j.Latitude = history.Latitude;
                            j.Longitude = history.Longitude;
                            j.Address = report.Address;
                            j.Description = report.Description;
                            j.GPSTime = history.GPSTime;
                            j.Speed = report.Speed;

                            j.Event = "Ignition On";
                            Journeys.Add(j);
                        }
                        else if (report.Code == (int)ReportTypeBase.IS_STOPPED)
                        {
                            // Clearing sawMoving lets the next moving record set a fresh
                            // journeyStartTime.
                            sawMoving = false;

                            //stopped, but we need to see if ignition was off
                            if (!sawIgnitionOff)
                            {
                                var j = new JourneyViewModel();
                                j.Event = $"Stop";
                                j.Latitude = history.Latitude;
                                j.Longitude = history.Longitude;
                                j.Address = report.Address;
                                j.Description = report.Description;
                                j.GPSTime = history.GPSTime;
                                j.Speed = report.Speed;

                                Journeys.Add(j);

                                sawJourneyEnd(history.GPSTime);
                            }
                            else
                            {
                                sawJourneyEnd(history.GPSTime);
                            }
                        }



                    }
                }
            }

            // A cancel during parsing or timeline building leaves the list and map untouched.
            if (ct.IsCancellationRequested)
                return;

            if (FilteredHistory.Count > 0)
            {
                // The newest record comes first, so the list and the map start from the latest
                // position.
                var filteredHistory = FilteredHistory.OrderByDescending(x => x.Timestamp).ToList();
                var idx = 0;

                lvwHistory.ItemsSource = filteredHistory;
                lvwHistory.SelectedItem = filteredHistory.First();

                // With a single record the map centres on it at zoom 1.
                if(History.Count() == 1)
                    MoveMap(filteredHistory.First().Latitude, filteredHistory.First().Longitude, 1);
                else
                {
                    // last is the newest record even if its coordinates are 0. first is the newest
                    // record with both coordinates non-zero. If no record qualifies, the map is
                    // not moved.
                    winPoint first = null, last = null;
                    foreach (var item in filteredHistory)
                    {
                        idx += 1;
                        if (idx == 1)
                            last = new winPoint(item.Latitude, item.Longitude);

                        // A 0 in either coordinate is treated as missing. This also skips real
                        // points on the equator or the prime meridian.
                        if (item.Latitude != 0 && item.Longitude != 0)
                        {
                            first = new winPoint(item.Latitude, item.Longitude);
                            break;
                        }
                    }

                    if (first != null)
                        MoveMap(first.x, first.y, GetZoomLevel(first, last));
                }
            }

            spinner.IsVisible = false;
            spinner.IsRunning = false;

            // The first item is selected only while the map is positioned. The list ends with
            // nothing selected.
            lvwHistory.SelectedItem = null;

            base.OnAppearing();
        }

        
        private void Back_Tapped(System.Object sender, Microsoft.Maui.Controls.TappedEventArgs e)
        {
            // Cancelling first stops any in-flight history request before the page closes.
            cancel();


            Close();
        }

        private void MoveMap(double latitude, double longitude, int zoom)
        {
        }

        private ItemsView? tappedListView;

        protected async void OnItemTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs? e)
        {
            //don't know why but it sometimes calls twice
            if (sender == tappedListView)
                return;

            try
            {
                tappedListView = sender as ItemsView;
                if (tappedListView == null)
                    return;

                imgdesel.IsVisible = false;
                Loading.IsRunning = true;
                JourneyGrid.IsVisible = false;

                // With no selected record, the journey panel and its list are hidden and the map
                // is not moved.
                var history = tappedListView.SelectedItem as HistoryViewModel;
                if (history == null)
                {
                    imgdesel.IsVisible = false;
                    Loading.IsRunning = false;
                    JourneyGrid.IsVisible = false;

                    lvwJourneys.IsVisible = false;
                    return;
                }

                MoveMap(history.Latitude, history.Longitude, 1);
            }
            finally
            {

            }
        }

        protected void OnItemDeselected(object? sender, Microsoft.Maui.Controls.SelectionChangedEventArgs e)
        {
            selectedHistoryItem = null;

            imgdesel.IsVisible = false;
            Loading.IsRunning = false;
            JourneyGrid.IsVisible = false;

            // Zoom 13 matches the default set in OnAppearing.
            mapZoom = 13;
        }

        private int GetZoomLevel(winPoint position1, winPoint position2)
        {
            double lat1 = position1.x;
            double lon1 = position1.y;
            double lat2 = position2.x;
            double lon2 = position2.y;

            // This is a straight-line distance in degrees, not metres. Points 0.003 and 0.004
            // degrees apart give 0.005 and zoom 15; 0.006 and 0.008 apart give 0.01 and zoom 13.
            double Diff = Math.Sqrt((lat2 - lat1) * (lat2 - lat1) + (lon2 - lon1) * (lon2 - lon1));

            int zoom = Diff < 0.0075 ? 15 : 13;

            Debug.WriteLine("zoom: {0}", zoom);

            return zoom;
        }

        private async Task<string> GetAddress(string latitude, string longitude)
        {
            double lat, lon;
            // Under a culture whose decimal separator is a comma, "51.5" becomes "51,5" before
            // parsing. Otherwise the text is parsed as given.
            if (System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
            {
                lat = double.Parse(latitude.Replace(".", ","));
                lon = double.Parse(longitude.Replace(".", ","));
            }
            else
            {
                lat = double.Parse(latitude);
                lon = double.Parse(longitude);
            }

            try
            {
                var placemarks = await Geocoding.Default.GetPlacemarksAsync(lat, lon);

                var placemark = placemarks?.FirstOrDefault();

                if (placemark != null)
                {
                    // Parts are joined with single spaces, so an empty part leaves a double space.
                    return $"{placemark.Thoroughfare} {placemark.SubLocality} {placemark.Locality} {placemark.CountryName} {placemark.PostalCode}";
                }
            }
            catch (Exception ex)
            {
                // Handle exception
                Debug.WriteLine("GetAddress: " + ex.Message);
            }

            // This text is returned both when no placemark is found and when geocoding throws.
            return "unavailable address";
        }

        public void ContentPage_Appearing(object sender, EventArgs e)
        {
            // The soft-input mode is application-wide. Pan applies while this page is shown or
            // unfocused.
            Microsoft.Maui.Controls.Application.Current!.On<Microsoft.Maui.Controls.PlatformConfiguration.Android>().SetWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Pan);
        }
        private void ContentPage_Unfocused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
        {
            Microsoft.Maui.Controls.Application.Current!.On<Microsoft.Maui.Controls.PlatformConfiguration.Android>().SetWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Pan);
        }
        private void ContentPage_Focused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
        {
        }
        public void ContentPage_Disappearing(object sender, EventArgs e)
        {
            // Resize is restored on leaving so other pages get the resize behaviour back.
            Microsoft.Maui.Controls.Application.Current!.On<Microsoft.Maui.Controls.PlatformConfiguration.Android>().SetWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
        }

    }
}
