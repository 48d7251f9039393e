using System.Security.Cryptography;
using System.Text;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.OS;
using TeltaBex.Interfaces;

namespace TeltaBex.Platforms.Droid;

/// <summary>
/// Advertises the account's static UUID, and the rolling code of the selected device, which
/// changes every 30 seconds.
/// </summary>
public class BleBeaconService : IBleBeaconService
{
    private const int ManufacturerID = 0xFFFF;
    private const int CodeSeconds = 30;

    private BeaconCallback mCallback;
    private Timer mRollTimer;

    public bool IsAdvertising { get; private set; }

    public void StartAdvertising()
    {
        if (Advertise())
        {
            mRollTimer = new Timer(_ => { Withdraw(); Advertise(); }, null, TimeSpan.FromSeconds(CodeSeconds), TimeSpan.FromSeconds(CodeSeconds));
        }
    }

    public void StopAdvertising()
    {
        mRollTimer?.Dispose();
        mRollTimer = null;
        Withdraw();
    }

    /// <summary>
    /// Puts the settings on the air; true when they hold a rolling code, which must be renewed.
    /// </summary>
    private bool Advertise()
    {
        var lCache = App.Instance.Api.Cache;
        var lSettings = lCache.LastBLESettings;
        var lData = new AdvertiseData.Builder();
        bool lRolling = lCache.AdvertiseRolling && !string.IsNullOrEmpty(lSettings.TOTPSecret);

        if (lCache.AdvertiseStatic && !string.IsNullOrEmpty(lSettings.UUID))
        {
            lData.AddServiceUuid(ParcelUuid.FromString(lSettings.UUID));
        }
        if (lRolling)
        {
            lData.AddManufacturerData(ManufacturerID, Encoding.ASCII.GetBytes(RollingCode(lSettings.TOTPSecret, DateTimeOffset.UtcNow)));
        }

        var lAdvertiseSettings = new AdvertiseSettings.Builder()
            .SetAdvertiseMode(AdvertiseMode.LowLatency)
            .SetTxPowerLevel(AdvertiseTx.PowerHigh)
            .SetConnectable(false)
            .Build();

        mCallback = new BeaconCallback(this);
        BluetoothAdapter.DefaultAdapter.BluetoothLeAdvertiser.StartAdvertising(lAdvertiseSettings, lData.Build(), mCallback);
        return lRolling;
    }

    private void Withdraw()
    {
        if (mCallback != null)
        {
            BluetoothAdapter.DefaultAdapter.BluetoothLeAdvertiser.StopAdvertising(mCallback);
            mCallback = null;
        }
        IsAdvertising = false;
    }

    /// <summary>
    /// The time-based one-time code (RFC 6238: HMAC-SHA1, 30 second steps, 6 digits) of the secret
    /// at the given time.
    /// </summary>
    public static string RollingCode(string Secret, DateTimeOffset At)
    {
        byte[] lCounter = BitConverter.GetBytes(At.ToUnixTimeSeconds() / CodeSeconds);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(lCounter);
        }
        byte[] lHash = new HMACSHA1(Encoding.UTF8.GetBytes(Secret)).ComputeHash(lCounter);
        int lOffset = lHash[^1] & 0x0F;
        int lBinary = ((lHash[lOffset] & 0x7F) << 24) | (lHash[lOffset + 1] << 16) | (lHash[lOffset + 2] << 8) | lHash[lOffset + 3];
        return (lBinary % 1000000).ToString("D6");
    }

    private class BeaconCallback : AdvertiseCallback
    {
        private readonly BleBeaconService mService;

        public BeaconCallback(BleBeaconService Service)
        {
            mService = Service;
        }

        public override void OnStartSuccess(AdvertiseSettings settingsInEffect)
        {
            mService.IsAdvertising = true;
        }

        public override void OnStartFailure(AdvertiseFailure errorCode)
        {
            mService.IsAdvertising = false;
        }
    }
}
