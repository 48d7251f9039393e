/*
 * Code-behind for a MAUI resource dictionary filled from its paired XAML.
 */
using Microsoft.Maui.Controls;


namespace TeltaBex.Resources.Styles; 

public partial class ColorsCam : ResourceDictionary
{
    public ColorsCam()
    {
        // Loads the XAML-defined entries; without this call the dictionary stays empty.
        InitializeComponent();
    }
}
