// Part of the phone stand-in: MAUI Essentials as a phone fills them in. On net10.0 they are
// reference builds that throw; their internal SetCurrent/SetDefault take these small
// implementations instead. Permissions have no such hook: the phone's user grants what is asked.
// The camera makes a small JPEG with SkiaSharp; the location is the phone's Location setting.
using System.Reflection;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using SkiaSharp;
using PhoneLocation = Microsoft.Maui.Devices.Sensors.Location;

namespace TeltaBex.Host;

/// <summary>
/// Fills MAUI Essentials through their internal setters, reached by reflection, and patches
/// permission checks and file opening with Harmony prefixes, so calls that would reach the device
/// answer at once with fixed, recorded or generated results.
/// </summary>
internal static class Essentials
{
    public static void Install(UiThread ui)
    {
        SetInternal(typeof(FileSystem), "SetCurrent", new PhoneFileSystem());
        SetInternal(typeof(DeviceInfo), "SetCurrent", new PhoneDeviceInfo());
        SetInternal(typeof(Launcher), "SetDefault", new PhoneLauncher());
        SetInternal(typeof(Share), "SetDefault", new PhoneShare());
        SetInternal(typeof(MediaPicker), "SetDefault", new PhoneCamera());
        SetInternal(typeof(Geolocation), "SetDefault", new PhoneGeolocation());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)
            .Invoke(null, new object[] { (Func<bool>)(() => ui.IsCurrent), (Action<Action>)(a => ui.Dispatch(a)) });

        var lHarmony = new Harmony("TeltaBex.Host");
        foreach (var lName in new[] { "CheckStatusAsync", "RequestAsync" })
        {
            lHarmony.Patch(AccessTools.Method(typeof(Permissions.BasePlatformPermission), lName),
                prefix: new HarmonyMethod(typeof(Essentials).GetMethod(nameof(Granted), BindingFlags.Static | BindingFlags.NonPublic)));
        }
        lHarmony.Patch(AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"),
            prefix: new HarmonyMethod(typeof(Essentials).GetMethod(nameof(OpenFile), BindingFlags.Static | BindingFlags.NonPublic)));
    }

    /// <summary>A file the app was handed (a photo taken) is read from the phone's storage.</summary>
    private static bool OpenFile(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    private static void SetInternal(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new[] { implementation });

    /// <summary>
    /// This prefix serves both CheckStatusAsync and RequestAsync, and returning false skips the
    /// original, so every permission reads as Granted without a prompt; in MAUI the platform checks
    /// or asks for it.
    /// </summary>
    private static bool Granted(ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }

    private sealed class PhoneFileSystem : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Phone.Current.DataDirectory, "cache")).FullName;
        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Phone.Current.DataDirectory, "files")).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    private sealed class PhoneDeviceInfo : IDeviceInfo
    {
        public string Model => "Host";
        public string Manufacturer => "TeltaBex";
        public string Name => "Host phone";
        public string VersionString => Android.OS.Build.VERSION.Release;
        public Version Version => new Version(Android.OS.Build.VERSION.Release + ".0");
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    /// <summary>Other apps the phone would open: printed and kept.</summary>
    private sealed class PhoneLauncher : ILauncher
    {
        /// <summary>
        /// Every URI counts as openable here, and opening one only records it; MAUI asks the
        /// platform whether an app handles it and starts that app.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) => Task.FromResult(Phone.Current.Record(Phone.Current.Launched, "launch", uri.ToString()));
        public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(Phone.Current.Record(Phone.Current.Launched, "launch", request.File.FullPath));
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }

    /// <summary>The share sheet: what is shared is printed and kept.</summary>
    private sealed class PhoneShare : IShare
    {
        public Task RequestAsync(ShareTextRequest request) => Task.FromResult(Phone.Current.Record(Phone.Current.Shared, "share", request.Text ?? request.Uri));
        public Task RequestAsync(ShareFileRequest request) => Task.FromResult(Phone.Current.Record(Phone.Current.Shared, "share", request.File.FullPath));
        public Task RequestAsync(ShareMultipleFilesRequest request) =>
            Task.FromResult(Phone.Current.Record(Phone.Current.Shared, "share", string.Join(", ", request.Files.Select(f => f.FullPath))));
    }

    /// <summary>The camera: each photo taken is a small JPEG of a new colour in the cache folder.</summary>
    private sealed class PhoneCamera : IMediaPicker
    {
        private int mTaken;

        public bool IsCaptureSupported => true;

        public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null)
        {
            int lTaken = Interlocked.Increment(ref mTaken);
            using var lBitmap = new SKBitmap(64, 48);
            using (var lCanvas = new SKCanvas(lBitmap))
            {
                lCanvas.Clear(new SKColor((byte)(lTaken * 40), 120, (byte)(255 - lTaken * 20)));
            }
            var lFile = Path.Combine(FileSystem.CacheDirectory, "photo" + lTaken + ".jpg");
            using (var lStream = File.Create(lFile))
            {
                lBitmap.Encode(lStream, SKEncodedImageFormat.Jpeg, 90);
            }
            return Task.FromResult(new FileResult(lFile));
        }

        /// <summary>
        /// Gallery picks and video capture throw NotSupportedException in this stub, unlike MAUI,
        /// which opens the platform picker or camera.
        /// </summary>
        public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
        public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
        public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => throw new NotSupportedException();
    }

    /// <summary>The phone's position: its Location setting.</summary>
    private sealed class PhoneGeolocation : IGeolocation
    {
        public bool IsListeningForeground => false;
        public bool IsEnabled => true;
        public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
        public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed;

        public Task<PhoneLocation> GetLastKnownLocationAsync() => Task.FromResult(new PhoneLocation(Phone.Current.Location));
        /// <summary>
        /// The request's accuracy and timeout and the cancellation token are ignored, the Location
        /// setting comes back at once, and neither event is ever raised.
        /// </summary>
        public Task<PhoneLocation> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => GetLastKnownLocationAsync();
        public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
        public void StopListeningForeground() { }
    }
}
