// Stand-in for Microsoft.Maui.Controls.Maps and Microsoft.Maui.Maps: plain bindable objects that
// keep their state (pins, map elements, visible region, map type, traffic). Nothing is drawn; the
// Android handler hands that state to the GoogleMap of the Android stand-in.
using System.Collections;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;

namespace Microsoft.Maui.Maps
{
    public enum MapType { Street, Satellite, Hybrid }

    public interface IMap : IView { }

    public readonly struct Distance
    {
        const double MetersPerMile = 1609.344;

        public Distance(double meters) { Meters = meters; }

        public double Meters { get; }
        public double Kilometers => Meters / 1000;
        public double Miles => Meters / MetersPerMile;

        public static Distance FromMeters(double meters) => new(meters);
        public static Distance FromKilometers(double kilometers) => new(kilometers * 1000);
        public static Distance FromMiles(double miles) => new(miles * MetersPerMile);
    }

    public sealed class MapSpan
    {
        const double EarthCircumferenceKm = 40075.017;

        /// <summary>
        /// Keeps both spans as given; MAUI's MapSpan clamps the latitude span to at most 90 degrees
        /// and the longitude span to at most 180.
        /// </summary>
        public MapSpan(Location center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Location Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }
        /// <summary>
        /// Comes from the latitude span alone: a span of 1 degree gives 1 / 2 × 40075.017 / 360 ≈
        /// 55.66 km, whatever the longitude span. MAUI instead takes half the smaller of the two
        /// spans in kilometres.
        /// </summary>
        public Distance Radius => Distance.FromKilometers(LatitudeDegrees / 2 * EarthCircumferenceKm / 360);

        public static MapSpan FromCenterAndRadius(Location center, Distance radius)
        {
            double lLatDegrees = 2 * radius.Kilometers / EarthCircumferenceKm * 360;
            double lLonDegrees = lLatDegrees / Math.Max(Math.Cos(center.Latitude * Math.PI / 180), 0.0001);
            return new MapSpan(center, lLatDegrees, lLonDegrees);
        }
    }
}

namespace Microsoft.Maui.Controls.Maps
{
    using Microsoft.Maui.Maps;

    public class PinClickedEventArgs : EventArgs
    {
        public bool HideInfoWindow { get; set; }
    }

    public class Pin : Element
    {
        public static readonly BindableProperty LocationProperty = BindableProperty.Create(nameof(Location), typeof(Location), typeof(Pin));
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(Pin));
        public static readonly BindableProperty AddressProperty = BindableProperty.Create(nameof(Address), typeof(string), typeof(Pin));

        public Location Location { get => (Location)GetValue(LocationProperty); set => SetValue(LocationProperty, value); }
        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public string Address { get => (string)GetValue(AddressProperty); set => SetValue(AddressProperty, value); }

        public event EventHandler<PinClickedEventArgs> MarkerClicked;
        public event EventHandler<PinClickedEventArgs> InfoWindowClicked;

        /// <summary>Raises MarkerClicked; the answer says whether the info window is to be hidden.</summary>
        public bool SendMarkerClick()
        {
            var lArgs = new PinClickedEventArgs();
            MarkerClicked?.Invoke(this, lArgs);
            return lArgs.HideInfoWindow;
        }

        public bool SendInfoWindowClick()
        {
            var lArgs = new PinClickedEventArgs();
            InfoWindowClicked?.Invoke(this, lArgs);
            return lArgs.HideInfoWindow;
        }
    }

    public class MapElement : Element
    {
        public static readonly BindableProperty StrokeColorProperty = BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(MapElement), Colors.Black);
        public static readonly BindableProperty StrokeWidthProperty = BindableProperty.Create(nameof(StrokeWidth), typeof(float), typeof(MapElement), 5f);

        public Color StrokeColor { get => (Color)GetValue(StrokeColorProperty); set => SetValue(StrokeColorProperty, value); }
        public float StrokeWidth { get => (float)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }
    }

    public class Polyline : MapElement
    {
        public IList<Location> Geopath { get; } = new ObservableCollection<Location>();
    }

    public class Polygon : MapElement
    {
        public static readonly BindableProperty FillColorProperty = BindableProperty.Create(nameof(FillColor), typeof(Color), typeof(Polygon), Colors.Transparent);

        public Color FillColor { get => (Color)GetValue(FillColorProperty); set => SetValue(FillColorProperty, value); }
        public IList<Location> Geopath { get; } = new ObservableCollection<Location>();
    }

    public class Circle : MapElement
    {
        public static readonly BindableProperty CenterProperty = BindableProperty.Create(nameof(Center), typeof(Location), typeof(Circle));
        public static readonly BindableProperty RadiusProperty = BindableProperty.Create(nameof(Radius), typeof(Distance), typeof(Circle), default(Distance));
        public static readonly BindableProperty FillColorProperty = BindableProperty.Create(nameof(FillColor), typeof(Color), typeof(Circle), Colors.Transparent);

        public Location Center { get => (Location)GetValue(CenterProperty); set => SetValue(CenterProperty, value); }
        public Distance Radius { get => (Distance)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
        public Color FillColor { get => (Color)GetValue(FillColorProperty); set => SetValue(FillColorProperty, value); }
    }

    public class Map : View, IMap
    {
        public static readonly BindableProperty MapTypeProperty = BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street,
            propertyChanged: (b, o, n) => ((Map)b).Handler?.UpdateValue(nameof(MapType)));
        public static readonly BindableProperty IsTrafficEnabledProperty = BindableProperty.Create(nameof(IsTrafficEnabled), typeof(bool), typeof(Map), false,
            propertyChanged: (b, o, n) => ((Map)b).Handler?.UpdateValue(nameof(IsTrafficEnabled)));
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(Map));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(Map));

        public Map()
        {
            var lPins = new ObservableCollection<Pin>();
            lPins.CollectionChanged += (s, e) => Handler?.UpdateValue(nameof(Pins));
            Pins = lPins;
            var lElements = new ObservableCollection<MapElement>();
            lElements.CollectionChanged += (s, e) => Handler?.UpdateValue(nameof(MapElements));
            MapElements = lElements;
        }

        public IList<Pin> Pins { get; }
        public IList<MapElement> MapElements { get; }
        public MapSpan VisibleRegion { get; private set; }

        public MapType MapType { get => (MapType)GetValue(MapTypeProperty); set => SetValue(MapTypeProperty, value); }
        public bool IsTrafficEnabled { get => (bool)GetValue(IsTrafficEnabledProperty); set => SetValue(IsTrafficEnabledProperty, value); }
        /// <summary>
        /// Only stored: unlike MAUI, setting ItemsSource with an ItemTemplate makes no pins here.
        /// </summary>
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }

        /// <summary>
        /// Only sets VisibleRegion, and the handler is not told, so the GoogleMap's camera does not
        /// move; in MAUI the request goes to the handler, and VisibleRegion follows the platform
        /// map.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;
    }
}

namespace Microsoft.Maui.Maps.Platform
{
    using Android.Gms.Maps;

    /// <summary>Hands the map's state to the GoogleMap.</summary>
    public static class MapExtensions
    {
        public static void UpdateMapType(this GoogleMap googleMap, IMap map) =>
            googleMap.MapType = ((Microsoft.Maui.Controls.Maps.Map)map).MapType switch
            {
                MapType.Satellite => GoogleMap.MapTypeSatellite,
                MapType.Hybrid => GoogleMap.MapTypeHybrid,
                _ => GoogleMap.MapTypeNormal
            };

        public static void UpdateIsTrafficEnabled(this GoogleMap googleMap, IMap map) =>
            googleMap.TrafficEnabled = ((Microsoft.Maui.Controls.Maps.Map)map).IsTrafficEnabled;
    }
}

namespace Microsoft.Maui.Maps.Handlers
{
    using Android.Gms.Maps;
    using Android.Gms.Maps.Model;
    using Microsoft.Maui.Handlers;
    using Microsoft.Maui.Maps.Platform;

    /// <summary>The Android map handler: a MapView whose GoogleMap gets the map's state.</summary>
    public class MapHandler : ViewHandler<IMap, MapView>, IOnMapReadyCallback
    {
        /// <summary>
        /// Has no entry for the map elements, so the MapElements update raised on CollectionChanged
        /// draws nothing on the GoogleMap; MAUI's MapHandler mapper also hands those elements to
        /// the platform map.
        /// </summary>
        public static IPropertyMapper<IMap, MapHandler> Mapper = new PropertyMapper<IMap, MapHandler>(ViewMapper)
        {
            [nameof(Microsoft.Maui.Controls.Maps.Map.MapType)] = (h, m) => h.Map?.UpdateMapType(m),
            [nameof(Microsoft.Maui.Controls.Maps.Map.IsTrafficEnabled)] = (h, m) => h.Map?.UpdateIsTrafficEnabled(m),
            [nameof(Microsoft.Maui.Controls.Maps.Map.Pins)] = MapPins,
        };

        public MapHandler() : base(Mapper) { }

        public MapHandler(IPropertyMapper mapper, CommandMapper commandMapper = null) : base(mapper ?? Mapper, commandMapper) { }

        public GoogleMap Map { get; private set; }

        protected override MapView CreatePlatformView() => new MapView(Android.App.Application.Context);

        protected override void ConnectHandler(MapView platformView)
        {
            base.ConnectHandler(platformView);
            platformView.GetMapAsync(this);
        }

        public void OnMapReady(GoogleMap googleMap)
        {
            Map = googleMap;
            UpdateValue(nameof(Microsoft.Maui.Controls.Maps.Map.MapType));
            UpdateValue(nameof(Microsoft.Maui.Controls.Maps.Map.IsTrafficEnabled));
            UpdateValue(nameof(Microsoft.Maui.Controls.Maps.Map.Pins));
        }

        public static void MapPins(MapHandler handler, IMap map)
        {
            if (handler.Map == null) return;
            handler.Map.Clear();
            foreach (var lPin in ((Microsoft.Maui.Controls.Maps.Map)map).Pins)
            {
                handler.Map.AddMarker(new MarkerOptions()
                    .SetPosition(new LatLng(lPin.Location.Latitude, lPin.Location.Longitude))
                    .SetTitle(lPin.Label)
                    .SetSnippet(lPin.Address));
            }
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    using Microsoft.Maui.Hosting;

    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiMaps(this MauiAppBuilder builder) =>
            builder.ConfigureMauiHandlers(h => h.AddHandler<Microsoft.Maui.Controls.Maps.Map, Microsoft.Maui.Maps.Handlers.MapHandler>());
    }
}
