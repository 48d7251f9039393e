using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Maps;
using MapLocation = Microsoft.Maui.Devices.Sensors.Location;

namespace TeltaBex
{
    public partial class FleetMapPage : ContentPage
    {
        private bool mDrawerOpen;
        private CMDevice mDevice;

        public FleetMapPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            App.AuxScroll = AuxScroll;

            AddTap(imgClearFilter, ClearFilter_Tapped);
            AddTap(imgAllDevices, AllDevices_Tapped);
            AddTap(imgExtras, ShowExtras_Clicked);
            AddTap(imgMapType, MapType_Tapped);
            AddTap(imgStreet, MapType_Tapped);
            AddTap(imgTraffic, Traffic_Tapped);
            AddTap(imgFollow, Follow_Tapped);
            AddTap(imgFence, Fence_Tapped);
            AddTap(imgRoute, Route_Tapped);
            AddTap(imgArm, Arm_Tapped);
            AddTap(imgHistory, History_Tapped);
            AddTap(imgCommands, Commands_Tapped);
            AddTap(imgReports, Reports_Tapped);
            AddTap(imgCloseReports, CloseReports_Tapped);
            AddTap(imgDevice, Device_Tapped);
            AddTap(imgSvr, BtnSVR_Clicked);

            txtSearch.TextChanged += Search_TextChanged;
            cmbGroups.SelectedIndexChanged += Groups_SelectedIndexChanged;
            cmbDevices.SelectedIndexChanged += Devices_SelectedIndexChanged;
            App.Instance.Api.DebugMessage += Api_DebugMessage;

            var lLogin = App.Instance.Api.CurrentLogin;
            var lGroups = new List<CMGroup>() { new CMGroup() { GroupID = 0, GroupName = lLogin.AllText ?? "All" } };
            lGroups.AddRange(lLogin.Groups ?? new List<CMGroup>());
            cmbGroups.ItemsSource = lGroups;
            cmbGroups.SelectedIndex = 0;
            imgReports.IsVisible = lLogin.ShowVehicleReports;
            imgSvr.IsVisible = lLogin.isSVREnabled;
            cmbDevices.ItemsSource = App.Instance.Api.Devices;

            ApplyMapSettings();
        }

        private static void AddTap(View View, EventHandler<TappedEventArgs> Handler)
        {
            var tgr = new TapGestureRecognizer();
            tgr.Tapped += Handler;
            View.GestureRecognizers.Add(tgr);
        }

        #region Device list

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            FilterDevices();
        }

        /// <summary>
        /// Lists the devices whose name holds the search text and that belong to the chosen group.
        /// </summary>
        private void FilterDevices()
        {
            string lSearch = txtSearch.Text ?? "";
            var lGroup = cmbGroups.SelectedItem as CMGroup;
            imgClearFilter.IsVisible = lSearch.Length > 0;
            lvwDevices.ItemsSource = App.Instance.Api.Devices?
                .Where(x => (x.Name ?? "").Contains(lSearch, StringComparison.OrdinalIgnoreCase))
                .Where(x => lGroup == null || lGroup.GroupID == 0 || (x.Groups != null && x.Groups.Contains(lGroup.GroupID)))
                .ToList();
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterDevices();
        }

        private void ClearFilter_Tapped(object sender, EventArgs e)
        {
            txtSearch.Text = "";
        }

        private void Groups_SelectedIndexChanged(object sender, EventArgs e)
        {
            FilterDevices();
        }

        private async void AllDevices_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new FleetLocationPage());
        }

        private void Api_DebugMessage(string Message)
        {
            Dispatcher.Dispatch(() =>
            {
                lblBanner.Text = Message;
                lblBanner.IsVisible = !string.IsNullOrEmpty(Message);
            });
        }

        #endregion

        #region Device on the map

        private void Details_Tapped(object sender, EventArgs e)
        {
            if (((BindableObject)sender).BindingContext is CMDevice lDevice)
            {
                ShowDevice(lDevice);
            }
        }

        private void Devices_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbDevices.SelectedItem is CMDevice lDevice && lDevice != mDevice)
            {
                ShowDevice(lDevice);
            }
        }

        /// <summary>
        /// Opens the map for the device: its details, its marker, the map centred on it.
        /// </summary>
        private void ShowDevice(CMDevice Device)
        {
            if (mDevice != null)
            {
                mDevice.PositionChanged -= Device_PositionChanged;
                mDevice.IconChanged -= Device_PositionChanged;
            }
            mDevice = Device;
            App.Instance.Api.SelectedDevice = Device;
            Device.PositionChanged += Device_PositionChanged;
            Device.IconChanged += Device_PositionChanged;

            MapGrid.BindingContext = Device;
            cmbDevices.SelectedItem = Device;
            imgArm.IsVisible = Device.ArmEnable;
            imgHistory.IsVisible = Device.HistoryEnabled;
            imgCommands.IsVisible = Device.CommandsEnabled;
            DeviceGrid.IsVisible = false;
            MapGrid.IsVisible = true;
            DrawDevice(true);
        }

        private void Device_PositionChanged(CMDevice Device)
        {
            Dispatcher.Dispatch(() =>
            {
                if (Device == mDevice)
                {
                    DrawDevice(App.Instance.Api.Cache.Follow != FollowEnum.FollowOff);
                }
            });
        }

        /// <summary>
        /// Puts the device's marker where the device is, and moves the map to it when asked.
        /// </summary>
        private void DrawDevice(bool Centre)
        {
            mDevice.Marker ??= new CMMarker();
            mDevice.Marker.Label = mDevice.Name;
            mDevice.Marker.Address = mDevice.Address;
            mDevice.Marker.Location = new MapLocation(mDevice.Lat, mDevice.Lon);
            mDevice.Marker.Image = mDevice.MapImage;
            MainMap.CustomPins = new List<CMMarker>() { mDevice.Marker };

            if (Centre)
            {
                MainMap.MoveToRegion(MapSpan.FromCenterAndRadius(mDevice.Marker.Location, Distance.FromKilometers(1)));
            }
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
            if (mDevice != null)
            {
                mDevice.PositionChanged -= Device_PositionChanged;
                mDevice.IconChanged -= Device_PositionChanged;
            }
            mDevice = null;
            App.Instance.Api.SelectedDevice = null;
            MapGrid.IsVisible = false;
            DeviceGrid.IsVisible = true;
            FilterDevices();
        }

        private async void Arm_Tapped(object sender, EventArgs e)
        {
            var lLogin = App.Instance.Api.CurrentLogin;
            bool lArm = !mDevice.IsArmEnabled;
            if (await DisplayAlert(mDevice.Name, lArm ? lLogin.ConfirmArm : lLogin.ConfirmDisarm, lLogin.Yes, lLogin.No)
                && await App.Instance.Api.ArmDevice(mDevice.dbID, lArm))
            {
                await App.MakeToast(lLogin.ArmWaitText, ToastDuration.Long);
            }
        }

        private void ExtrasGrid_SizeChanged(object sender, EventArgs e)
        {
            // The drawer keeps its first readings in view as it grows.
            if (mDrawerOpen)
            {
                AuxScroll.ScrollToAsync(0, 0, false);
            }
        }

        #endregion

        #region Map settings

        /// <summary>
        /// Shows the map as the saved settings say: map type, traffic, follow, route and fences.
        /// </summary>
        private void ApplyMapSettings()
        {
            var lCache = App.Instance.Api.Cache;
            MainMap.MapType = lCache.Satellite ? MapType.Hybrid : MapType.Street;
            imgMapType.IsVisible = !lCache.Satellite;
            imgStreet.IsVisible = lCache.Satellite;
            MainMap.IsTrafficEnabled = lCache.Traffic;
            imgTraffic.Source = lCache.Traffic ? "trafficon.png" : "trafficoff.png";
            imgFollow.Source = lCache.Follow == FollowEnum.FollowOff ? "followoff.png" : "followon.png";
            imgRoute.Source = lCache.Route ? "route_on.png" : "route_off.png";
            imgFence.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.FenceBase64(lCache.ShowFencesOnMap))));

            MainMap.DrawFences(lCache.ShowFencesOnMap ? App.Instance.Api.Fences : null);
        }

        private async Task SaveMapSettings()
        {
            ApplyMapSettings();
            await App.Instance.Api.Storage.SaveToStorage();
        }

        private async void MapType_Tapped(object sender, EventArgs e)
        {
            App.Instance.Api.Cache.Satellite = sender == imgMapType;
            await SaveMapSettings();
        }

        private async void Traffic_Tapped(object sender, EventArgs e)
        {
            App.Instance.Api.Cache.Traffic = !App.Instance.Api.Cache.Traffic;
            await SaveMapSettings();
        }

        private async void Follow_Tapped(object sender, EventArgs e)
        {
            App.Instance.Api.Cache.Follow = App.Instance.Api.Cache.Follow == FollowEnum.FollowOff ? FollowEnum.FollowOn : FollowEnum.FollowOff;
            await SaveMapSettings();
        }

        private async void Fence_Tapped(object sender, EventArgs e)
        {
            App.Instance.Api.Cache.ShowFencesOnMap = !App.Instance.Api.Cache.ShowFencesOnMap;
            await SaveMapSettings();
        }

        private async void Route_Tapped(object sender, EventArgs e)
        {
            App.Instance.Api.Cache.Route = !App.Instance.Api.Cache.Route;
            await SaveMapSettings();
            if (App.Instance.Api.Cache.Route && mDevice != null)
            {
                await App.Instance.Api.GetRoute(App.Instance.CurrentLocation, new Coordinates() { Latitude = mDevice.Lat, Longitude = mDevice.Lon });
            }
        }

        #endregion

        #region Other screens

        private async void Device_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new BluetoothConnectPage());
        }

        private async void History_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new FleetHistoryPage());
        }

        private async void Commands_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new FleetCommandsPage());
        }

        #endregion

        #region Reports

        private async void Reports_Tapped(object sender, EventArgs e)
        {
            cmbReports.ItemsSource = await App.Instance.Api.GetReports();
            ReportsPopup.IsVisible = true;
        }

        private void CloseReports_Tapped(object sender, EventArgs e)
        {
            ReportsPopup.IsVisible = false;
        }

        #endregion

        #region Settings

        /// <summary>
        /// The cog: account settings, push settings or log out.
        /// </summary>
        private async void AccountSettings_Tapped(object sender, EventArgs e)
        {
            var lLogin = App.Instance.Api.CurrentLogin;
            string lChoice = await DisplayActionSheet(null, null, null, lLogin.AccountSettingsText, lLogin.SettingsText, lLogin.LogoutText);
            if (lChoice == lLogin.AccountSettingsText)
            {
                await Navigation.PushModalAsync(new FleetAccountSettings());
            }
            else if (lChoice == lLogin.SettingsText)
            {
                await Navigation.PushModalAsync(new FleetPushSettingsPage());
            }
            else if (lChoice == lLogin.LogoutText)
            {
                App.Instance.Logout();
            }
        }

        #endregion

        private async void Reports_Clicked(object sender, EventArgs e)
        {
            if (cmbReports.SelectedItem is ReportModel lReport)
            {
                ReportsPopup.IsVisible = false;
                await Navigation.PushModalAsync(new FleetReportViewer(lReport, dtpFrom.Date.Value, dtpTo.Date.Value));
            }
        }
    }
}
