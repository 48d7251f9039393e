using Microsoft.Extensions.DependencyInjection;
using TeltaBex.ApiCallers;
using TeltaBex.Objects;
using TeltaBex.TrackPlayback;

namespace TeltaBex;

public partial class FleetCommandsPage
{
    /// <summary>
    /// Builds the page from its XAML; the command list is only filled later, when the page appears.
    /// </summary>
    public FleetCommandsPage()
    {
        InitializeComponent();
    }

    #region Back Request
    private async void Back_Tapped(object sender, EventArgs e)
    {
        // Stops the response polling before the page leaves the screen.
        autoRefresh = false;

        // The page can be shown modally or through Shell, so it pops whichever stack holds it.
        if (App.Current?.MainPage?.Navigation.ModalStack.Count > 0)
            await App.Current.MainPage.Navigation.PopModalAsync();
        else
            await Shell.Current.GoToAsync("..");
    }
    #endregion
}
