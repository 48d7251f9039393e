using CommunityToolkit.Maui;
using Maui.PDFView;

namespace TeltaBex
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .UseMauiMaps()
                .UseMauiPdfView()
                .ConfigureMauiHandlers(handlers => handlers.AddHandler<CMMap, CMMapHandler>());

            DependencyService.Register<ITeltonicaConnect, BluetoothConnect.Helpers.TeltonicaConnect>();
            DependencyService.Register<IDeviceDisplay, Platforms.Droid.AndroidDeviceDisplay>();
            ApiAccess.SerialNo = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

            return builder.Build();
        }
    }
}
