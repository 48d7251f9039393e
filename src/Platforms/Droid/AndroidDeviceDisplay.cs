namespace TeltaBex.Platforms.Droid;

/// <summary>
/// The phone's Android version and screen density.
/// </summary>
public class AndroidDeviceDisplay : IDeviceDisplay
{
    public int GetDisplayDpi()
    {
        return (int)Android.App.Application.Context.Resources.DisplayMetrics.DensityDpi;
    }

    public string GetOSVersion()
    {
        return Android.OS.Build.VERSION.Release;
    }
}
