// Stand-in for CommunityToolkit.Maui: toasts (shown by whoever listens to Toast.Shown, the host
// prints them), the inverted bool converter, the drawing view that keeps its lines and draws them
// into a PNG with SkiaSharp, and UseMauiCommunityToolkit.
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.Maui.Controls;
using SkiaSharp;

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        string Text { get; }
        ToastDuration Duration { get; }
        Task Show(CancellationToken token = default);
    }

    public class DrawingLineCompletedEventArgs : EventArgs
    {
        public DrawingLineCompletedEventArgs(CommunityToolkit.Maui.Views.DrawingLine lastDrawingLine) { LastDrawingLine = lastDrawingLine; }
        public CommunityToolkit.Maui.Views.DrawingLine LastDrawingLine { get; }
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast : IToast
    {
        /// <summary>Raised for each toast shown; the screen that shows toasts listens here.</summary>
        public static event EventHandler<IToast> Shown;

        public string Text { get; private init; }
        public ToastDuration Duration { get; private init; }
        public double TextSize { get; private init; }

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
            new Toast { Text = message, Duration = duration, TextSize = textSize };

        public Task Show(CancellationToken token = default)
        {
            Shown?.Invoke(this, this);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
    }
}

namespace CommunityToolkit.Maui.Views
{
    using CommunityToolkit.Maui.Core;

    public class DrawingLine
    {
        public ObservableCollection<PointF> Points { get; } = new();
        public Color LineColor { get; set; } = Colors.Black;
        public float LineWidth { get; set; } = 5;
    }

    public class DrawingView : View
    {
        public static readonly BindableProperty LineColorProperty = BindableProperty.Create(nameof(LineColor), typeof(Color), typeof(DrawingView), Colors.Black);
        public static readonly BindableProperty LineWidthProperty = BindableProperty.Create(nameof(LineWidth), typeof(float), typeof(DrawingView), 5f);

        public ObservableCollection<DrawingLine> Lines { get; } = new();
        public Color LineColor { get => (Color)GetValue(LineColorProperty); set => SetValue(LineColorProperty, value); }
        public float LineWidth { get => (float)GetValue(LineWidthProperty); set => SetValue(LineWidthProperty, value); }

        public event EventHandler<DrawingLineCompletedEventArgs> DrawingLineCompleted;

        /// <summary>A finger drawing one line through these points.</summary>
        public void Draw(params PointF[] points)
        {
            // Every line is kept. The toolkit's view, unless multi-line mode is on, clears the
            // earlier lines when a new one starts.
            var lLine = new DrawingLine { LineColor = LineColor, LineWidth = LineWidth };
            foreach (var lPoint in points) lLine.Points.Add(lPoint);
            Lines.Add(lLine);
            DrawingLineCompleted?.Invoke(this, new DrawingLineCompletedEventArgs(lLine));
        }

        /// <summary>The lines drawn on a white PNG of the given size, scaled to fit.</summary>
        public Task<Stream> GetImageStream(double desiredWidth, double desiredHeight, CancellationToken token = default)
        {
            var lPoints = Lines.SelectMany(l => l.Points).ToList();
            float lMaxX = Math.Max(1, lPoints.Count == 0 ? 1 : lPoints.Max(p => p.X));
            float lMaxY = Math.Max(1, lPoints.Count == 0 ? 1 : lPoints.Max(p => p.Y));
            float lScale = (float)Math.Min(desiredWidth / lMaxX, desiredHeight / lMaxY);

            using var lBitmap = new SKBitmap((int)desiredWidth, (int)desiredHeight);
            using (var lCanvas = new SKCanvas(lBitmap))
            {
                lCanvas.Clear(SKColors.White);
                foreach (var lLine in Lines)
                {
                    using var lPaint = new SKPaint
                    {
                        Color = new SKColor((byte)(lLine.LineColor.Red * 255), (byte)(lLine.LineColor.Green * 255), (byte)(lLine.LineColor.Blue * 255)),
                        StrokeWidth = lLine.LineWidth,
                        Style = SKPaintStyle.Stroke,
                        IsAntialias = true
                    };
                    using var lPath = new SKPath();
                    for (int i = 0; i < lLine.Points.Count; i++)
                    {
                        var lPoint = new SKPoint(lLine.Points[i].X * lScale, lLine.Points[i].Y * lScale);
                        if (i == 0) lPath.MoveTo(lPoint); else lPath.LineTo(lPoint);
                    }
                    lCanvas.DrawPath(lPath, lPaint);
                }
            }
            var lStream = new MemoryStream();
            lBitmap.Encode(lStream, SKEncodedImageFormat.Png, 100);
            lStream.Position = 0;
            return Task.FromResult<Stream>(lStream);
        }
    }
}

namespace CommunityToolkit.Maui
{
    using Microsoft.Maui.Hosting;

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// This returns the builder unchanged, whereas the toolkit registers its handlers and
        /// services here.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}
