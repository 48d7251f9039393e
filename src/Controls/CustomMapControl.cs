namespace TeltaBex.Controls
{
    /// <summary>
    /// The fleet map: one pin a device, with ItemTemplate as the callout of each.
    /// </summary>
    public class CustomMapControl : Microsoft.Maui.Controls.Maps.Map
    {
    }
}
