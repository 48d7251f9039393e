// Stand-in for Android's Bluetooth LE advertising (Android.Bluetooth.LE): the advertiser records
// what it is asked to advertise, and stops when asked.
namespace Android.OS
{
    public class ParcelUuid : Java.Lang.Object
    {
        public ParcelUuid(Java.Util.UUID uuid) { Uuid = uuid; }
        public Java.Util.UUID Uuid { get; }
        public static ParcelUuid FromString(string uuid) => new ParcelUuid(Java.Util.UUID.FromString(uuid));
        public override string ToString() => Uuid.ToString();
    }
}

namespace Java.Util
{
    public class UUID : Java.Lang.Object
    {
        readonly Guid mValue;
        UUID(Guid value) { mValue = value; }
        public static UUID FromString(string name) => new UUID(Guid.Parse(name));
        public override string ToString() => mValue.ToString();
    }
}

namespace Android.Bluetooth.LE
{
    public enum AdvertiseMode { LowPower = 0, Balanced = 1, LowLatency = 2 }
    public enum AdvertiseTx { PowerUltraLow = 0, PowerLow = 1, PowerMedium = 2, PowerHigh = 3 }
    public enum AdvertiseFailure { DataTooLarge = 1, AlreadyStarted = 3 }

    public class AdvertiseSettings : Java.Lang.Object
    {
        public AdvertiseMode Mode { get; private set; }
        public AdvertiseTx TxPowerLevel { get; private set; }
        public bool IsConnectable { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly AdvertiseSettings mSettings = new();
            public Builder SetAdvertiseMode(AdvertiseMode mode) { mSettings.Mode = mode; return this; }
            public Builder SetTxPowerLevel(AdvertiseTx level) { mSettings.TxPowerLevel = level; return this; }
            public Builder SetConnectable(bool connectable) { mSettings.IsConnectable = connectable; return this; }
            /// <summary>
            /// Build returns the one settings object the builder fills, so a later setter also
            /// changes settings that were built before. Android builds a new object on each call.
            /// </summary>
            public AdvertiseSettings Build() => mSettings;
        }
    }

    public class AdvertiseData : Java.Lang.Object
    {
        public List<Android.OS.ParcelUuid> ServiceUuids { get; } = new();
        public Dictionary<int, byte[]> ManufacturerSpecificData { get; } = new();

        public class Builder : Java.Lang.Object
        {
            readonly AdvertiseData mData = new();
            public Builder AddServiceUuid(Android.OS.ParcelUuid uuid) { mData.ServiceUuids.Add(uuid); return this; }
            public Builder AddManufacturerData(int manufacturerId, byte[] data) { mData.ManufacturerSpecificData[manufacturerId] = data; return this; }
            public AdvertiseData Build() => mData;
        }
    }

    public abstract class AdvertiseCallback : Java.Lang.Object
    {
        public virtual void OnStartSuccess(AdvertiseSettings settingsInEffect) { }
        public virtual void OnStartFailure(AdvertiseFailure errorCode) { }
    }

    public class BluetoothLeAdvertiser : Java.Lang.Object
    {
        readonly Dictionary<AdvertiseCallback, AdvertiseData> mAdvertising = new();

        /// <summary>What is on the air now, one entry a callback that started it.</summary>
        public IReadOnlyCollection<AdvertiseData> Advertising
        {
            get { lock (mAdvertising) return mAdvertising.Values.ToList(); }
        }

        /// <summary>
        /// Callbacks run at once on the caller's thread, and the data's size is never checked, so
        /// DataTooLarge never comes. Android posts the callbacks later and fails data over its size
        /// limit.
        /// </summary>
        public void StartAdvertising(AdvertiseSettings settings, AdvertiseData advertiseData, AdvertiseCallback callback)
        {
            lock (mAdvertising)
            {
                if (mAdvertising.ContainsKey(callback))
                {
                    callback.OnStartFailure(AdvertiseFailure.AlreadyStarted);
                    return;
                }
                mAdvertising[callback] = advertiseData;
            }
            callback.OnStartSuccess(settings);
        }

        public void StopAdvertising(AdvertiseCallback callback)
        {
            lock (mAdvertising) mAdvertising.Remove(callback);
        }
    }
}

namespace Android.Bluetooth
{
    public partial class BluetoothAdapter : Java.Lang.Object
    {
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        /// <summary>
        /// This is always true here, whereas on a phone it follows the radio's state.
        /// </summary>
        public bool IsEnabled => true;
        public Android.Bluetooth.LE.BluetoothLeAdvertiser BluetoothLeAdvertiser { get; } = new();
    }
}
