/*
 * Shows a traffic-enabled fleet map bound to a view model; each appearance loads fleets and then
 * module locations onto the map, and centering waits for the map's Loaded event.
 */
namespace TeltaBex;

using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Maps;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FleetLocationPage : ContentPage
{
	private vm.FleetViewModel vm;

	public FleetLocationPage()
	{
		// The binding context is set before InitializeComponent, so XAML bindings resolve against
		// this view model.
		BindingContext = vm = new vm.FleetViewModel();
		InitializeComponent();
        Title = "Fleet Location";
        Shell.SetTabBarIsVisible(this, true);
        FleetMap.IsTrafficEnabled= true;
        FleetMap.Loaded += FleetMap_Loaded;
	}
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        vm.LoadFleets();
        // Exceptions from loading locations are swallowed, so a failure leaves the page showing
        // without them.
        try
        {
            await vm.LoadModuleLocation(FleetMap);
        }
        catch
        {
        }
    }

    private async void FleetMap_Loaded(object _sender, EventArgs _e)
    {
       
        await vm.CenterMap(FleetMap);
    }

}
