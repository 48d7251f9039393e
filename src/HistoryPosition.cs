/*
 * Holds one logged position for history display: coordinates, log time, speed, heading, battery,
 * altitude, GPS validity and accuracy, temperature, position type, address and icon names. LogTime
 * is kept as text rather than a DateTime.
 */
namespace TeltaBex
{
    public class HistoryPosition
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string LogTime { get; set; }
        public int SpeedKPH { get; set; }
        public int Heading { get; set; }
        public MessageType UpdateType { get; set; }
        public int BatteryLevel { get; set; }
        public int Altitude { get; set; }
        public bool GPSValid { get; set; }
        public int GPSAccuracy { get; set; }
        public int Temp { get; set; }
        public PositionTypes PosType { get; set; }
        public int Accuracy { get; set; }
        public string Address { get; set; }
        public string Icon { get; set; }
        public string StatusIconBase { get; set; }
    }
}
