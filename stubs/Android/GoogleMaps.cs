// Stand-in for Google Play services maps on Android (Android.Gms.Maps and .Model). Nothing is
// drawn: the map keeps its markers, adapter and listeners, and raises marker and info-window
// clicks as a finger on the screen would.
namespace Android.Gms.Maps
{
    using Android.Gms.Maps.Model;

    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class MapView : Android.Views.View
    {
        public MapView(Android.Content.Context context) : base(context) { }

        public GoogleMap Map { get; } = new GoogleMap();

        /// <summary>The map is ready at once here; the callback gets it straight away.</summary>
        public void GetMapAsync(IOnMapReadyCallback callback) => callback.OnMapReady(Map);
    }

    public class UiSettings : Java.Lang.Object
    {
        public bool ZoomControlsEnabled { get; set; } = true;
        public bool CompassEnabled { get; set; } = true;
        public bool MyLocationButtonEnabled { get; set; } = true;
    }

    public class GoogleMap : Java.Lang.Object
    {
        public const int MapTypeNormal = 1;
        public const int MapTypeHybrid = 4;
        public const int MapTypeSatellite = 2;

        public interface IInfoWindowAdapter
        {
            Android.Views.View GetInfoContents(Marker marker);
            Android.Views.View GetInfoWindow(Marker marker);
        }

        public interface IOnMarkerClickListener
        {
            bool OnMarkerClick(Marker marker);
        }

        public interface IOnInfoWindowClickListener
        {
            void OnInfoWindowClick(Marker marker);
        }

        int mNextId;
        IOnMarkerClickListener mMarkerClick;
        IOnInfoWindowClickListener mInfoWindowClick;

        public UiSettings UiSettings { get; } = new UiSettings();
        public List<Marker> Markers { get; } = new();
        public IInfoWindowAdapter InfoWindowAdapter { get; private set; }
        public int MapType { get; set; } = MapTypeNormal;
        public bool TrafficEnabled { get; set; }

        public void SetInfoWindowAdapter(IInfoWindowAdapter adapter) => InfoWindowAdapter = adapter;
        public void SetOnMarkerClickListener(IOnMarkerClickListener listener) => mMarkerClick = listener;
        public void SetOnInfoWindowClickListener(IOnInfoWindowClickListener listener) => mInfoWindowClick = listener;

        public Marker AddMarker(MarkerOptions options)
        {
            var lMarker = new Marker(this, "m" + mNextId++, options);
            Markers.Add(lMarker);
            return lMarker;
        }

        public void Clear() => Markers.Clear();

        /// <summary>A tap on the marker: the listener decides; without one the info window opens.</summary>
        public void ClickMarker(Marker marker)
        {
            // With no listener, or with a listener that answers false, Google Maps also moves the
            // camera to the marker. This stub only opens the info window.
            if (mMarkerClick == null || !mMarkerClick.OnMarkerClick(marker))
            {
                marker.ShowInfoWindow();
            }
        }

        /// <summary>A tap on the marker's open info window.</summary>
        public void ClickInfoWindow(Marker marker) => mInfoWindowClick?.OnInfoWindowClick(marker);
    }
}

namespace Android.Gms.Maps.Model
{
    public class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class BitmapDescriptor : Java.Lang.Object
    {
        internal BitmapDescriptor(Android.Graphics.Bitmap bitmap) { Bitmap = bitmap; }
        public Android.Graphics.Bitmap Bitmap { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromBitmap(Android.Graphics.Bitmap image) => new BitmapDescriptor(image);
    }

    public class MarkerOptions : Java.Lang.Object
    {
        public LatLng Position { get; private set; }
        public string Title { get; private set; }
        public string Snippet { get; private set; }
        public BitmapDescriptor Icon { get; private set; }

        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetSnippet(string snippet) { Snippet = snippet; return this; }
        public MarkerOptions SetIcon(BitmapDescriptor icon) { Icon = icon; return this; }
    }

    public class Marker : Java.Lang.Object
    {
        readonly Android.Gms.Maps.GoogleMap mMap;

        internal Marker(Android.Gms.Maps.GoogleMap map, string id, MarkerOptions options)
        {
            mMap = map;
            Id = id;
            Position = options.Position;
            Title = options.Title;
            Snippet = options.Snippet;
            Icon = options.Icon;
        }

        public string Id { get; }
        public LatLng Position { get; set; }
        public string Title { get; set; }
        public string Snippet { get; set; }
        public BitmapDescriptor Icon { get; }

        /// <summary>The info window's view while it is open, from the map's adapter.</summary>
        public Android.Views.View InfoWindow { get; private set; }
        public bool IsInfoWindowShown { get; private set; }

        public void ShowInfoWindow()
        {
            var lAdapter = mMap.InfoWindowAdapter;
            // Google Maps puts the GetInfoContents view inside its own frame, and with no adapter
            // it shows a default window of title and snippet. Here the contents view is taken
            // bare, and the window is null without an adapter. Other markers' windows also stay
            // open, while Google Maps keeps only one open at a time.
            InfoWindow = lAdapter?.GetInfoWindow(this) ?? lAdapter?.GetInfoContents(this);
            IsInfoWindowShown = true;
        }

        public void HideInfoWindow()
        {
            InfoWindow = null;
            IsInfoWindowShown = false;
        }

        public void Remove() => mMap.Markers.Remove(this);
    }

    public class Polyline : Java.Lang.Object { }

    public class Polygon : Java.Lang.Object { }
}
