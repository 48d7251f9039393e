/*
 * Holds the certificate page's bindable state: the PDF path, a horizontal flag and a maximum zoom
 * starting at 10, each exposed through generated change-notifying properties.
 */
using TeltaBex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace TeltaBex;
internal partial class SVRCertificatePageViewModel : ObservableObject
{
    readonly IRepositoryService _repository = new RepositoryService();
    [ObservableProperty]
    private string _pdfSource;
    [ObservableProperty]
    private bool _isHorizontal;
    [ObservableProperty]
    private float _maxZoom=10;
    public void SetURI(string Uri)
    {
        try
        {
            // Setting the generated property raises the change notification that bound views react
            // to.
            PdfSource = Uri;
        }
        catch (Exception e)
        {

        }
    }
}
