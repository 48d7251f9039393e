// Stand-in for Maui.PDFView: the view keeps the file it is given; nothing is rendered.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Maui.PDFView
{
    public class PdfView : View
    {
        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(string), typeof(PdfView));
        public static readonly BindableProperty IsHorizontalProperty = BindableProperty.Create(nameof(IsHorizontal), typeof(bool), typeof(PdfView), false);
        public static readonly BindableProperty MaxZoomProperty = BindableProperty.Create(nameof(MaxZoom), typeof(float), typeof(PdfView), 4f);

        public string Uri { get => (string)GetValue(UriProperty); set => SetValue(UriProperty, value); }
        public bool IsHorizontal { get => (bool)GetValue(IsHorizontalProperty); set => SetValue(IsHorizontalProperty, value); }
        public float MaxZoom { get => (float)GetValue(MaxZoomProperty); set => SetValue(MaxZoomProperty, value); }
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder untouched and registers no handler, unlike the library, which adds
        /// its PDF view handler.
        /// </summary>
        public static MauiAppBuilder UseMauiPdfView(this MauiAppBuilder builder) => builder;
    }
}
