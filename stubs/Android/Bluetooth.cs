// Stand-in for Android's classic Bluetooth (Android.Bluetooth): the adapter, a remote device with
// its PIN, and a serial socket to a simulated tracker. A tracker is within reach once put in range
// with its address and PIN; it refuses a socket paired with another PIN, and answers each command
// line it is sent with the line and "OK".
using System.IO.Pipelines;
using System.Text;

namespace Android.Bluetooth
{
    public partial class BluetoothAdapter
    {
        readonly Dictionary<string, string> mInRange = new();

        /// <summary>Not Android: puts the tracker of this address (with or without colons) and PIN within reach.</summary>
        public void InRange(string address, string pin)
        {
            lock (mInRange) mInRange[Key(address)] = pin;
        }

        internal string PinInRange(string address)
        {
            lock (mInRange) return mInRange.GetValueOrDefault(Key(address));
        }

        static string Key(string address) => address.Replace(":", "").ToUpperInvariant();

        public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(this, address);
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(BluetoothAdapter adapter, string address)
        {
            Adapter = adapter;
            Address = address;
        }

        internal BluetoothAdapter Adapter { get; }
        internal byte[] Pin { get; private set; }
        public string Address { get; }

        public bool SetPin(byte[] pin)
        {
            Pin = pin;
            return true;
        }

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(this);
    }

    public class BluetoothSocket : Java.Lang.Object
    {
        readonly BluetoothDevice mDevice;
        readonly Pipe mToTracker = new();
        readonly Pipe mToPhone = new();

        internal BluetoothSocket(BluetoothDevice device)
        {
            mDevice = device;
            InputStream = mToPhone.Reader.AsStream();
            OutputStream = mToTracker.Writer.AsStream();
        }

        public bool IsConnected { get; private set; }
        public Stream InputStream { get; }
        public Stream OutputStream { get; }

        public void Connect()
        {
            string lPin = mDevice.Adapter.PinInRange(mDevice.Address);
            if (lPin == null) throw new IOException("read failed, socket might closed or timeout");
            if (mDevice.Pin == null || Encoding.ASCII.GetString(mDevice.Pin) != lPin) throw new IOException("Authentication failed");
            IsConnected = true;
            Task.Run(Answer);
        }

        /// <summary>The tracker's side: each line it reads is answered; its answers end when the phone closes.</summary>
        async Task Answer()
        {
            using var lReader = new StreamReader(mToTracker.Reader.AsStream(), Encoding.ASCII);
            string lLine;
            while ((lLine = (await lReader.ReadLineAsync())?.Trim()) != null)
            {
                if (lLine.Length > 0) await mToPhone.Writer.WriteAsync(Encoding.ASCII.GetBytes(lLine + ": OK\r"));
            }
            await mToPhone.Writer.CompleteAsync();
        }

        public void Close()
        {
            IsConnected = false;
            mToTracker.Writer.Complete();
        }
    }
}
