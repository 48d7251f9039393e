/*
 * Holds what the report page binds to: the PDF path, a zoom limit of 10 and an orientation flag,
 * each exposed as a generated property that raises change notifications.
 */
using TeltaBex.Services;
using CommunityToolkit.Mvvm.ComponentModel;


namespace TeltaBex
{
    internal partial class ReportPageViewModel : ObservableObject
    {
        [ObservableProperty]
        private string? _pdfSource;

        private readonly IRepositoryService _repository = new RepositoryService();

        [ObservableProperty]
        private float _maxZoom = 10;

        [ObservableProperty]
        private bool _isHorizontal;

        /// <summary>
        /// Assigning through the generated property notifies the bound viewer, so it loads the new
        /// path.
        /// </summary>
        public void SetURI(string Uri)
        {
            try
            {
                PdfSource = Uri;
            }
            catch(Exception ex)
            {

            }
        }

        public ReportPageViewModel() { }
    }
}
