using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TeltaBex
{
    /// <summary>
    /// A day of a device's history: every raw position, the journeys found in it and the day's
    /// totals. Speeds and mileage are in miles.
    /// </summary>
    public class DayOverview
    {
        [JsonIgnore]
        public List<Data> AllWaypoints { get; set; }
        public Journeyoverview[] JourneyOverview { get; set; }
        public List<RawData> RawDataDay { get; set; }
        public double AvgSpeed { get; set; }
        public double MaxSpeed { get; set; }
        public double Mileage { get; set; }
    }

    /// <summary>
    /// One journey of the day: JourneyStartInt and JourneyEndInt index its first and last rows of
    /// RawDataDay.
    /// </summary>
    public class Journeyoverview
    {
        [JsonIgnore]
        public List<Data> Waypoints { get; set; }
        public int JourneyStartInt { get; set; }
        public int JourneyEndInt { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string StartAddress { get; set; }
        public string EndAddress { get; set; }
        [JsonIgnore]
        public ImageSource StartImage { get; set; }
        [JsonIgnore]
        public ImageSource EndImage { get; set; }
        public double AvgSpeed { get; set; }
        public double MaxSpeed { get; set; }
        public double Mileage { get; set; }
    }

    /// <summary>
    /// One position as the server logged it.
    /// </summary>
    public class RawData
    {
        public DateTime? DateTime { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public int SpeedKPH { get; set; }
        public int Heading { get; set; }
        public MessageType msgtype { get; set; }
        public string Location { get; set; }

        public Data ToWaypoint()
        {
            return new Data()
            {
                Lat = Lat,
                Lon = Lon,
                msgtype = msgtype,
                dt = DateTime.Value,
                PositionAt = DateTime.Value.ToString(App.Instance.Api.DateTimeFormat),
                SpeedStr = App.Instance.Api.SpeedUnits == "kph" ? SpeedKPH + "kph" : Math.Round(SpeedKPH * 0.621371192) + "mph",
                Location = Location,
                HeadingBase64 = App.HeadingBase64
            };
        }
    }
}
