/*
 * Resource dictionary whose entries come from its paired XAML markup.
 */
namespace TeltaBex.Resources.Styles;
public partial class ColorsTM: global::Microsoft.Maui.Controls.ResourceDictionary
{
  /// <summary>
  /// InitializeComponent adds the XAML-declared resources when constructed.
  /// </summary>
  public ColorsTM() => InitializeComponent();
}
