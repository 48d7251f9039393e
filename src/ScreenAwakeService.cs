/*
 * Turns the current activity window's KeepScreenOn flag on or off; without a current activity or
 * window, calls do nothing.
 */
using Microsoft.Maui.ApplicationModel;
using Android.Views;

namespace TeltaBex;


public class ScreenAwakeService
{

    public static void KeepScreenOn()
    {
        Platform.CurrentActivity?.Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
    }

    public static void AllowSleep()
    {
        Platform.CurrentActivity?.Window?.ClearFlags(WindowManagerFlags.KeepScreenOn);
    }
}
