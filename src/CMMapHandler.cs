using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Microsoft.Maui.Maps;
using IMap = Microsoft.Maui.Maps.IMap;
using Microsoft.Maui.Maps.Handlers;

namespace TeltaBex
{
    /// <summary>
    /// Android handler of CMMap: its CustomPins become GoogleMap markers with their images, and
    /// MarkerMap ties each marker back to its CMMarker for the click listeners.
    /// </summary>
    public class CMMapHandler : MapHandler
    {
        public static readonly IPropertyMapper<IMap, MapHandler> CustomMapper = new PropertyMapper<IMap, MapHandler>(Mapper)
        {
            [nameof(Microsoft.Maui.Controls.Maps.Map.Pins)] = MapPins
        };

        public CMMapHandler() : base(CustomMapper)
        {
        }

        public List<MarkerMapItem> MarkerMap { get; } = new List<MarkerMapItem>();

        protected override void ConnectHandler(MapView platformView)
        {
            base.ConnectHandler(platformView);
            var lCallback = new MapCallbackHandler(this);
            lCallback.MapReady += (s, GoogleMap) => GoogleMap.SetInfoWindowAdapter(new CustomInfoWindowAdapter());
            platformView.GetMapAsync(lCallback);
        }

        private static new void MapPins(MapHandler handler, IMap map)
        {
            if (handler is CMMapHandler lHandler && lHandler.Map != null)
            {
                foreach (var lItem in lHandler.MarkerMap)
                {
                    lItem.Marker.Remove();
                }
                lHandler.MarkerMap.Clear();

                foreach (var lPin in ((CMMap)map).CustomPins ?? new List<CMMarker>())
                {
                    var lOptions = new MarkerOptions()
                        .SetPosition(new LatLng(lPin.Location.Latitude, lPin.Location.Longitude))
                        .SetTitle(lPin.Label)
                        .SetSnippet(lPin.Address);
                    if (lPin.Image != null)
                    {
                        lOptions.SetIcon(BitmapDescriptorFactory.FromBitmap(BitmapFactory.DecodeByteArray(lPin.Image, 0, lPin.Image.Length)));
                    }
                    lHandler.MarkerMap.Add(new MarkerMapItem() { Marker = lHandler.Map.AddMarker(lOptions), Pin = lPin });
                }
            }
        }
    }

    public class MarkerMapItem
    {
        public Marker Marker { get; set; }
        public CMMarker Pin { get; set; }
    }
}
