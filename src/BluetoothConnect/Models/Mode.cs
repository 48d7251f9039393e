/*
 * Direction codes are Send as 1 and Recieve as 2; the default 0 has no member.
 */
namespace TeltaBex.BluetoothConnect.Models;

public enum Mode
{
    Send = 1,
    Recieve = 2
}
