namespace TeltaBex.Controls
{
    /// <summary>
    /// The fleet map of FleetLocationPage, on which FleetViewModel puts one pin a device.
    /// </summary>
    public class CustomMapControl : Microsoft.Maui.Controls.Maps.Map
    {
    }
}
