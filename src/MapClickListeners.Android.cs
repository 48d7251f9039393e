/*
 * Google Maps click listeners that pass native marker clicks back to the MAUI pins held by a
 * CMMapHandler. Each one searches the handler's MarkerMap for the entry whose native marker Id
 * matches the clicked marker. If a pin is found, it raises that pin's event. The marker listener
 * also opens the info window itself.
 */
using Color = Android.Graphics.Color;
using Polygon = Android.Gms.Maps.Model.Polygon;
using Polyline = Android.Gms.Maps.Model.Polyline;


namespace TeltaBex
{
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps.Platform;

using Location = Microsoft.Maui.Devices.Sensors.Location;
using View = Android.Views.View;


    internal class CustomInfoWindowClickListener : Java.Lang.Object,
        GoogleMap.IOnInfoWindowClickListener
    {
        CMMapHandler _mapHandler;
        public CustomInfoWindowClickListener(CMMapHandler mapHandler)
        {
            _mapHandler = mapHandler;
        }

        public void OnInfoWindowClick(Marker marker)
        {
            var lItem = _mapHandler.MarkerMap.FirstOrDefault(x => x.Marker.Id == marker.Id);
            lItem?.Pin?.SendInfoWindowClick();
        }
    }

    internal class CustomMarkerClickListener :
        Java.Lang.Object, GoogleMap.IOnMarkerClickListener
    {
        CMMapHandler _mapHandler;
        public CustomMarkerClickListener(CMMapHandler mapHandler)
        {
            _mapHandler = mapHandler;
        }

        public bool OnMarkerClick(Marker marker)
        {
            var lItem = _mapHandler.MarkerMap.FirstOrDefault(x => x.Marker.Id == marker.Id);
            lItem?.Pin?.SendMarkerClick();
            marker.ShowInfoWindow();
            // Returning true consumes the click, so the map skips its default handling, which is
            // why the info window is shown explicitly above.
            return true;
        }
    }
}
