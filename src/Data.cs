using System;
using System.IO;

namespace TeltaBex
{
    /// <summary>
    /// One waypoint of a day's history, as the history page shows it.
    /// </summary>
    public class Data
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public MessageType msgtype { get; set; }
        public DateTime dt { get; set; }
        public string PositionAt { get; set; }
        public string SpeedStr { get; set; }
        public string Location { get; set; }
        public string HeadingBase64 { get; set; }

        public static ImageSource StartSource => ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.StartBase64)));
        public static ImageSource StopSource => ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(App.StopBase64)));
    }
}
