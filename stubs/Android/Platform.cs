// Stand-in for the Android platform: Java.Lang.Object, contexts, the application, activities,
// services and intents, and the secure settings (the phone's id). Services really start and stop: StartForegroundService creates the
// service class the intent names and runs its lifecycle.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// This does nothing here; in .NET for Android, Dispose releases the object's Java handle.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        static readonly Dictionary<Type, Android.App.Service> sRunning = new();

        /// <summary>The services that are running now, by their class.</summary>
        public static IReadOnlyDictionary<Type, Android.App.Service> RunningServices => sRunning;

        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        /// <summary>
        /// Android expects a service started this way to call StartForeground soon after, and stops
        /// the app if it doesn't. Nothing checks that here.
        /// </summary>
        public ComponentName StartForegroundService(Intent intent) => StartService(intent);

        public ComponentName StartService(Intent intent)
        {
            lock (sRunning)
            {
                if (!sRunning.TryGetValue(intent.Component, out var service))
                {
                    service = (Android.App.Service)Activator.CreateInstance(intent.Component);
                    sRunning[intent.Component] = service;
                    service.OnCreate();
                }
                // Both lifecycle calls run inline under the lock, with startId always 1 and the
                // returned result unused. Android runs them later on the main thread, with a
                // startId that rises on each start.
                service.OnStartCommand(intent, Android.App.StartCommandFlags.None, 1);
            }
            return new ComponentName(intent.Component.FullName);
        }

        public bool StopService(Intent intent)
        {
            Android.App.Service service;
            lock (sRunning)
            {
                if (!sRunning.Remove(intent.Component, out service)) return false;
            }
            service.OnDestroy();
            return true;
        }

    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>The phone's secure settings by name; the phone stand-in fills them.</summary>
        public Dictionary<string, string> SecureSettings { get; } = new();
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string className) { ClassName = className; }
        public string ClassName { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public Intent(Context context, Type type) { Component = type; }
        public Type Component { get; }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}

namespace Android.Util
{
    public enum ComplexUnitType { Px, Dip, Sp }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int DensityDpi { get; set; } = 420;
    }
}

namespace Android.OS
{
    public class Build
    {
        public class VERSION
        {
            public static string Release { get; set; } = "14";
            public static int SdkInt { get; set; } = 34;
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(Android.Content.ContentResolver resolver, string name) => resolver.SecureSettings.GetValueOrDefault(name);
        }
    }
}

namespace Android.App
{
    using Android.Content;

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Android.Views.Window Window { get; } = new Android.Views.Window();
    }

    public enum StartCommandFlags { None = 0 }
    public enum StartCommandResult { NotSticky = 2, Sticky = 1 }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }
        public abstract Android.OS.IBinder OnBind(Intent intent);
    }
}

namespace Android.OS
{
    public interface IBinder { }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { None = 0, KeepScreenOn = 0x80 }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
    }

    public class View : Java.Lang.Object
    {
        public View(Android.Content.Context context) { Context = context; }
        public Android.Content.Context Context { get; }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Android.Content.Context context) : base(context) { }
        public List<View> Children { get; } = new();
        public void AddView(View child) => Children.Add(child);
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum Orientation { Horizontal, Vertical }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Android.Content.Context context) : base(context) { }
        public Orientation Orientation { get; set; }
    }

    public class TextView : View
    {
        public TextView(Android.Content.Context context) : base(context) { }
        public string Text { get; set; }
        public float TextSize { get; private set; }
        public Android.Graphics.Color TextColor { get; private set; }
        /// <summary>
        /// The unit is ignored and the size is kept as given. Android first scales the size by
        /// screen density or font scale, according to the unit.
        /// </summary>
        public void SetTextSize(Android.Util.ComplexUnitType unit, float size) => TextSize = size;
        public void SetTextColor(Android.Graphics.Color color) => TextColor = color;
    }
}

namespace Android.Graphics
{
    public readonly record struct Color(byte R, byte G, byte B, byte A = 255)
    {
        public static Color Black => new(0, 0, 0);
        public static Color Gray => new(0x88, 0x88, 0x88);
    }

    /// <summary>An image kept as its encoded bytes.</summary>
    public class Bitmap : Java.Lang.Object
    {
        public Bitmap(byte[] data) { Data = data; }
        public byte[] Data { get; }
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// The bytes are copied without being decoded, so bad image data still gives a bitmap.
        /// Android returns null for data it cannot decode.
        /// </summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) =>
            new Bitmap(data.AsSpan(offset, length).ToArray());
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class PlatformAndroid
    {
        static readonly Android.App.Activity sActivity = new();

        extension(Platform)
        {
            /// <summary>The one activity of this stand-in.</summary>
            public static Android.App.Activity CurrentActivity => sActivity;
        }
    }
}

namespace Microsoft.Maui.Controls.Compatibility.Platform.Android
{
    using global::Android.Graphics;

    public class FileImageSourceHandler
    {
        /// <summary>Reads the image's bytes from its file; null for any other source.</summary>
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, global::Android.Content.Context context, CancellationToken cancelationToken = default)
            => imagesource is FileImageSource lFile && File.Exists(lFile.File) ? new Bitmap(await File.ReadAllBytesAsync(lFile.File, cancelationToken)) : null;
    }

    public class ImageLoaderSourceHandler
    {
        /// <summary>Reads the image's bytes from its address; null for any other source.</summary>
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, global::Android.Content.Context context, CancellationToken cancelationToken = default)
            => imagesource is UriImageSource lUri ? new Bitmap(await new HttpClient().GetByteArrayAsync(lUri.Uri, cancelationToken)) : null;
    }

    public class StreamImagesourceHandler
    {
        /// <summary>Reads the image's bytes from its stream; null for any other source.</summary>
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, global::Android.Content.Context context, CancellationToken cancelationToken = default)
        {
            if (imagesource is not IStreamImageSource lSource)
                return null;
            using var lMemory = new MemoryStream();
            await (await lSource.GetStreamAsync(cancelationToken)).CopyToAsync(lMemory, cancelationToken);
            return new Bitmap(lMemory.ToArray());
        }
    }
}
