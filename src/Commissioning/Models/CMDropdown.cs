/*
 * A Picker subclass with a transparent background, a text colour that follows the "ButtColor"
 * resource, and border settings that start at radius 5 and width 1, plus a padding option.
 */
using TeltaBex;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Commissioning.Models
{
    public class CMDropdown : Picker
    {       
        public CMDropdown() : base()
        {                         
            this.BackgroundColor = Colors.Transparent;            
            this.SetDynamicResource(Label.TextColorProperty, "ButtColor");
            this.BorderRadius = 5;
            this.BorderWidth = 1;
            this.FontSize = 12;            
        }

        /// <summary>
        /// These are plain auto-properties, not bindable properties, so setting them after
        /// construction raises no property-change notification.
        /// </summary>
        public int BorderRadius { get; set; }
        public int BorderWidth { get; set; }
        public Color BorderColor { get; set; }

        public HasPaddingEnum HasPadding { get; set; }        
    }
}
