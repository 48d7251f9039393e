namespace TeltaBex
{
    /// <summary>
    /// The device's responses to the commands sent to it: when, what, and whether each was sent
    /// and delivered.
    /// </summary>
    public partial class FleetCommandsResponsePage : ContentPage
    {
        public FleetCommandsResponsePage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            lvwResponses.ItemsSource = App.Instance.Api.ActiveCommandResponses;
        }

        private async void Back_Tapped(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
    }
}
