using Android.App;
using Android.Content;
using Android.OS;
using TeltaBex.Interfaces;

namespace TeltaBex.Platforms.Droid;

/// <summary>
/// Keeps the phone tag advertising while the app is in the background. InitBleBeacon starts and
/// stops it.
/// </summary>
public class BeaconForegroundService : Service
{
    private IBleBeaconService mBeacon;

    public override IBinder OnBind(Intent intent)
    {
        return null;
    }

    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
        mBeacon ??= new BleBeaconService();
        if (!mBeacon.IsAdvertising)
        {
            mBeacon.StartAdvertising();
        }
        return StartCommandResult.Sticky;
    }

    public override void OnDestroy()
    {
        mBeacon?.StopAdvertising();
        base.OnDestroy();
    }
}
