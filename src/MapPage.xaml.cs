using Microsoft.Maui.Controls;

namespace TeltaBex
{
    public partial class FleetMapPage : ContentPage
    {
        private bool mDrawerOpen;

        public FleetMapPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            lvwDevices.ItemsSource = App.Instance.Api.Devices;
        }

        private void AccountSettings_Tapped(object sender, EventArgs e)
        {
        }

        private void Details_Tapped(object sender, EventArgs e)
        {
        }

        private void Back_Tapped(object sender, EventArgs e)
        {
        }

        private void ExtrasGrid_SizeChanged(object sender, EventArgs e)
        {
        }

        private void Reports_Clicked(object sender, EventArgs e)
        {
        }
    }
}
