// Part of the phone stand-in: MAUI Essentials as a phone fills them in. On net10.0 they are
// reference builds that throw; their internal SetCurrent/SetDefault take these small
// implementations instead. Permissions have no such hook: the phone's user grants what is asked.
using System.Reflection;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace TeltaBex.Host;

internal static class Essentials
{
    public static void Install(UiThread ui)
    {
        SetInternal(typeof(FileSystem), "SetCurrent", new PhoneFileSystem());
        SetInternal(typeof(DeviceInfo), "SetCurrent", new PhoneDeviceInfo());
        SetInternal(typeof(Launcher), "SetDefault", new PhoneLauncher());
        SetInternal(typeof(Share), "SetDefault", new PhoneShare());
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)
            .Invoke(null, new object[] { (Func<bool>)(() => ui.IsCurrent), (Action<Action>)(a => ui.Dispatch(a)) });

        var lHarmony = new Harmony("TeltaBex.Host");
        foreach (var lName in new[] { "CheckStatusAsync", "RequestAsync" })
        {
            lHarmony.Patch(AccessTools.Method(typeof(Permissions.BasePlatformPermission), lName),
                prefix: new HarmonyMethod(typeof(Essentials).GetMethod(nameof(Granted), BindingFlags.Static | BindingFlags.NonPublic)));
        }
    }

    private static void SetInternal(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new[] { implementation });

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
}
