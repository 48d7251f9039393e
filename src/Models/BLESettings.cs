using System.Collections.Generic;

namespace TeltaBex.Models
{
    /// <summary>
    /// Phone tagging settings of the account: the static UUID and the devices whose rolling code
    /// the phone can advertise.
    /// </summary>
    public class BLESettings
    {
        public int LastBLEDevSelected { get; set; }
        public string TOTPSecret { get; set; }
        public string UUID { get; set; }
        public List<BLEDeviceSettings> BLEDevice { get; set; } = new List<BLEDeviceSettings>();
    }

    public class BLEDeviceSettings
    {
        public int AssetID { get; set; }
        public string Name { get; set; }
        public string TOTPKey { get; set; }
        public bool isTOTP { get; set; }
    }
}
