/*
 * Carries an account's session identifiers, optional SMS credit count and its list of devices.
 */
using System.Collections.Generic;

namespace TeltaBex
{
    public class DeviceResponse
    {
        public int? SMSCredits { get; set; }
        public int AccountID { get; set; }
        public string SessionID { get; set; }
        public string SessionGUID { get; set; }
        public List<CMDevice> Devices { get; set; }
       

    }
}
