/*
 * Supplies Android Google Maps with marker info window content: a vertical stack of the marker's
 * title in black over its snippet in gray, both 12sp.
 */
using Android.Content;
using Android.Gms.Maps;
using Microsoft.Maui.ApplicationModel;
using System;
using Android.Gms.Maps.Model;
using Android.Widget;
using Android.Graphics;
using Android.Views;

namespace TeltaBex
{
    public class CustomInfoWindowAdapter : Java.Lang.Object, GoogleMap.IInfoWindowAdapter
    {
        // Return a custom view for the info window contents
        public Android.Views.View GetInfoContents(Marker marker)
        {
            // Build a custom layout for the info window
            var context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            // A new layout and new text views are built on every call, so nothing is shared or
            // cached between markers.
            var layout = new LinearLayout(context)
            {
                Orientation = Orientation.Vertical            };

            var titleTextView = new TextView(context)            {
                Text = marker.Title,
                
            };
            // Sp units scale with the user's font size setting, unlike pixels.
            titleTextView.SetTextSize(Android.Util.ComplexUnitType.Sp, 12f);
            titleTextView.SetTextColor(Android.Graphics.Color.Black);

            var snippetTextView = new TextView(context)
            {
                Text = marker.Snippet
            };
            snippetTextView.SetTextSize(Android.Util.ComplexUnitType.Sp, 12f);
            snippetTextView.SetTextColor(Android.Graphics.Color.Gray);

            layout.AddView(titleTextView);
            layout.AddView(snippetTextView);

            return layout;
        }

        /// <summary>
        /// Returning null here is the Google Maps signal to keep the standard frame and fill it by
        /// calling GetInfoContents.
        /// </summary>
        public Android.Views.View GetInfoWindow(Marker marker)
        {
            // Use default info window background and frame
            return null;
        }
    }

}
