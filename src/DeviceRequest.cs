/*
 * Carries the account id and session id that identify a caller in a device request.
 */
namespace TeltaBex
{
    public class DeviceRequest
    {
        public int AccountID { get; set; }
        public string SessionID { get; set; }

    }
}
