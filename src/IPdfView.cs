/*
 * MAUI view contract carrying a document uri, an orientation flag and a maximum zoom.
 */
using Microsoft.Maui;

namespace TeltaBex;
internal interface IPdfView : IView
{
    public string Uri { get; set; }
    public bool IsHorizontal { get; set; }
    public float MaxZoom { get; set; }
}
