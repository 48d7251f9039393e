/*
 * Contract returning the display dpi as an int and the OS version as a string.
 */
namespace TeltaBex;

public interface IDeviceDisplay
{
    int GetDisplayDpi();
    string GetOSVersion();
}
