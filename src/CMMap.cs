using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;

namespace TeltaBex
{
    /// <summary>
    /// The app's map: CustomPins holds its markers, which DrawMapObjects hands to the map.
    /// </summary>
    public class CMMap : Microsoft.Maui.Controls.Maps.Map
    {
        public static readonly BindableProperty CustomPinsProperty = BindableProperty.Create(nameof(CustomPins), typeof(List<CMMarker>), typeof(CMMap), null,
            propertyChanged: (b, o, n) => ((CMMap)b).DrawMapObjects());

        public List<CMMarker> CustomPins
        {
            get { return (List<CMMarker>)GetValue(CustomPinsProperty); }
            set { SetValue(CustomPinsProperty, value); }
        }

        public bool IsReplayMap { get; set; }

        private readonly List<MapElement> mFences = new List<MapElement>();

        public void Clear()
        {
            Pins.Clear();
        }

        /// <summary>
        /// Removes the accuracy circles drawn round positions.
        /// </summary>
        public void ClearAccuracies()
        {
            foreach (var lCircle in MapElements.OfType<Circle>().ToList())
            {
                MapElements.Remove(lCircle);
            }
        }

        /// <summary>
        /// Hands the markers to the map, and puts back the fences if the map's elements were
        /// cleared.
        /// </summary>
        public void DrawMapObjects()
        {
            Pins.Clear();
            foreach (var lMarker in CustomPins ?? new List<CMMarker>())
            {
                Pins.Add(lMarker);
            }
            foreach (var lFence in mFences.Where(x => !MapElements.Contains(x)))
            {
                MapElements.Add(lFence);
            }
        }

        /// <summary>
        /// Shows these fences instead of those shown before: a circle round the first point of a
        /// fence with a radius, else the outline of its path. Null shows none.
        /// </summary>
        public void DrawFences(List<Fence> Fences)
        {
            foreach (var lFence in mFences)
            {
                MapElements.Remove(lFence);
            }
            mFences.Clear();
            foreach (var lFence in (Fences ?? new List<Fence>()).Where(x => x.Path != null && x.Path.Count > 0))
            {
                var lPath = lFence.Path.Select(x => new Microsoft.Maui.Devices.Sensors.Location(x.Latitude, x.Longitude)).ToList();
                if (lFence.Radius > 0)
                {
                    mFences.Add(new Circle() { Center = lPath[0], Radius = Distance.FromMeters(lFence.RadiusMetres), StrokeColor = Colors.Red });
                }
                else
                {
                    var lPolygon = new Polygon() { StrokeColor = Colors.Red };
                    lPath.ForEach(lPolygon.Geopath.Add);
                    mFences.Add(lPolygon);
                }
            }
            DrawMapObjects();
        }

        public void SetAsHistory()
        {
            IsReplayMap = true;
        }

        /// <summary>
        /// Great-circle distance in kilometres.
        /// </summary>
        public static double GetDistance(double lat1, double lon1, double lat2, double lon2)
        {
            const double EarthRadiusKm = 6371;
            double lDLat = (lat2 - lat1) * Math.PI / 180;
            double lDLon = (lon2 - lon1) * Math.PI / 180;
            double lA = Math.Sin(lDLat / 2) * Math.Sin(lDLat / 2) +
                        Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(lDLon / 2) * Math.Sin(lDLon / 2);
            return EarthRadiusKm * 2 * Math.Atan2(Math.Sqrt(lA), Math.Sqrt(1 - lA));
        }
    }

    public class CMMarker : Pin
    {
        public byte[] Image { get; set; }
    }
}
