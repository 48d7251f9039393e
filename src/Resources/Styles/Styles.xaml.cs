/*
 * Backs a MAUI resource dictionary whose entries are defined in XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace TeltaBex.Resources.Styles;

public partial class Styles : ResourceDictionary
{
	public Styles()
	{
		// Without this call, none of the XAML-defined resources are loaded.
		InitializeComponent();
	}
}
