/*
 * Creates a view model from the DependencyService ITeltonicaConnect instance, binds the page to
 * it, forwards appearing and disappearing events to it, and lets it handle the back button first.
 */
using TeltaBex.BluetoothConnect.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace TeltaBex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class BluetoothConnectPage : ContentPage
{
    private BluetoothViewModel _viewModel;

    public BluetoothConnectPage()
    {
        InitializeComponent();
        _viewModel = new BluetoothViewModel(DependencyService.Get<ITeltonicaConnect>());
        BindingContext = _viewModel;
        Appearing += _viewModel.OnAppearing;
        Disappearing += _viewModel.OnDisappearing;
    }

    protected override bool OnBackButtonPressed()
    {
        // A true result marks the back press as handled, so the default back navigation is
        // skipped.
        if (_viewModel.OnBackPressed())
        {
            return true;
        }
        return base.OnBackButtonPressed();
    }
}
