/*
 * Compiles FleetMapPage's XAML at build time and nests a private sealed class whose constructor
 * does nothing.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace TeltaBex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FleetMapPage : ContentPage
{
    private sealed partial class la
    {
        public la()
        {
        }
    }
}
