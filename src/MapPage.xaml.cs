using Microsoft.Maui.Controls;

namespace TeltaBex
{
    public partial class FleetMapPage : ContentPage
    {
    }
}
