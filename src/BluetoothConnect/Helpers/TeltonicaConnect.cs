using System.Text;
using Android.Bluetooth;

namespace TeltaBex.BluetoothConnect.Helpers;

/// <summary>
/// Talks to a tracker over Android Bluetooth: the device by its MAC, paired with its PIN, a serial
/// port socket, and a reading loop that hands what the tracker sends to Reciever.
/// </summary>
public class TeltonicaConnect : ITeltonicaConnect
{
    private static readonly Java.Util.UUID SerialPort = Java.Util.UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

    private BluetoothSocket mSocket;

    public Action<string> Reciever { get; set; }
    public bool IsConnected => mSocket?.IsConnected == true;

    /// <summary>
    /// The PIN comes as digit values ({1,2,3,4}); pairing takes its characters ("1234").
    /// </summary>
    public void StartConnect(string mac, byte[] pin, Action<bool> callback)
    {
        BluetoothSocket lSocket = null;
        try
        {
            var lDevice = BluetoothAdapter.DefaultAdapter.GetRemoteDevice(mac);
            lDevice.SetPin(Encoding.ASCII.GetBytes(string.Concat(pin)));
            lSocket = lDevice.CreateRfcommSocketToServiceRecord(SerialPort);
            lSocket.Connect();
        }
        catch (Exception)
        {
            lSocket?.Close();
            callback(false);
            return;
        }
        mSocket = lSocket;
        new Thread(() => Read(lSocket)) { IsBackground = true }.Start();
        callback(true);
    }

    /// <summary>
    /// Runs until the socket closes; what arrives after Disconnect is dropped.
    /// </summary>
    private void Read(BluetoothSocket Socket)
    {
        var lBuffer = new byte[1024];
        int lCount;
        try
        {
            while ((lCount = Socket.InputStream.Read(lBuffer, 0, lBuffer.Length)) > 0 && Socket.IsConnected)
            {
                Reciever?.Invoke(Encoding.ASCII.GetString(lBuffer, 0, lCount));
            }
        }
        catch (Exception)
        {
        }
    }

    public void SendMessage(string message)
    {
        mSocket?.OutputStream.Write(Encoding.ASCII.GetBytes(message));
    }

    public void Disconnect()
    {
        mSocket?.Close();
        mSocket = null;
    }
}
