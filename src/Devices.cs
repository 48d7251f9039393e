/*
 * Describes one device with its name, id, data entries, account, UID, culture, distance units and
 * device type.
 */
using System.Collections.Generic;

namespace TeltaBex
{
    public class Devices
    {
        public string Name { get; set; }
        public int DBID { get; set; }
        public List<Data> data { get; set; }
        public string Account { get; set; }
        public string UID { get; set; }
        public DateFormat Culture{ get; set; }
        public DisanceUnits Units { get; set; }
        public DeviceTypes DeviceType { get; set; }
    }
}
