/*
 * Receives the Android Google Maps ready callback and wires the new map into the owning handler.
 */
using Android.Gms.Maps;
using System;

namespace TeltaBex
{
    class MapCallbackHandler : Java.Lang.Object, IOnMapReadyCallback
    {
        private readonly CMMapHandler mapHandler;
        public event EventHandler<GoogleMap> MapReady;
        public MapCallbackHandler(CMMapHandler handler)
        {
            this.mapHandler = handler;
        }

        /// <summary>
        /// The order is MapReady subscribers first, then a pin refresh, then click listeners, then
        /// UI settings. Listeners attach through mapHandler.Map, not through the googleMap
        /// argument, so they are skipped if that property is still null.
        /// </summary>
        public void OnMapReady(GoogleMap googleMap)
        {
            MapReady?.Invoke(this, googleMap);
            mapHandler.UpdateValue(nameof(Microsoft.Maui.Controls.Maps.Map.Pins));

            mapHandler.Map?.SetOnMarkerClickListener(new CustomMarkerClickListener(mapHandler));
            mapHandler.Map?.SetOnInfoWindowClickListener(new CustomInfoWindowClickListener(mapHandler));


            // The zoom, compass and my-location buttons are turned off, leaving these actions to
            // other code.
            googleMap.UiSettings.ZoomControlsEnabled = false;

            googleMap.UiSettings.CompassEnabled = false;

            googleMap.UiSettings.MyLocationButtonEnabled = false;

        }
    }

}
