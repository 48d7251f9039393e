/*
 * Turns a MAUI image source into an Android bitmap by choosing a compatibility handler from the
 * source's concrete type and letting that handler load the image asynchronously for the given
 * context.
 */
using Android.Views;
using Android.Widget;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using DateTime = System.DateTime;
using View = Android.Views.View;

namespace TeltaBex;

public static class Extensions
{
    public static async Task<Android.Graphics.Bitmap> ToBitmap(this ImageSource source, Android.Content.Context context)
    {
        // Each supported source type goes through its own handler.
        if (source is FileImageSource)
            return await new FileImageSourceHandler().LoadImageAsync(source, context);
        else if (source is UriImageSource)
            return await new ImageLoaderSourceHandler().LoadImageAsync(source, context);
        else if (source is StreamImageSource)
            return await new StreamImagesourceHandler().LoadImageAsync(source, context);
        // Any other source type, including a null source, matches none of the checks and yields
        // null.
        return null;
    }
}
