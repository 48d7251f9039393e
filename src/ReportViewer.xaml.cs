/*
 * Shows a PDF report from the server in a modal page. The constructor binds a new view model and
 * starts loading at once. Loading builds a request from the report, the date range, the current
 * session and the selected device, then fetches the bytes in two calls. It writes them to a fixed
 * cache file and hands that path to the view model. Sharing reads the same cache file, so it sends
 * whichever report was written last.
 */
using CommunityToolkit.Maui.Views;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Platform;
using Maui.PDFView;
using System.Reflection.Metadata;
using System.Globalization;


namespace TeltaBex;

public partial class FleetReportViewer : ContentPage
{
    ReportPageViewModel mViewModel = new ReportPageViewModel();
    public FleetReportViewer(ReportModel Report, DateTime From, DateTime To)
    {
        InitializeComponent();
        BindingContext = mViewModel;

        NavigationPage.SetHasNavigationBar(this, false);

        LoadPage(Report, From, To);

    }

    public async void LoadPage(ReportModel Report, DateTime From, DateTime To)
    {
        try
        {
            actLoading.IsRunning = true;

            lblTitle.Text = Report.ReportName;

            byte[] Result;


            ReportRequest Request = new ReportRequest();
            Request.Report = Report.ReportID;
            // Both dates use day/month/year with the invariant culture, so the text sent does not
            // change with the device locale.
            Request.StartDate = From.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            Request.EndDate = To.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            Request.GUID = App.Instance.Api.CurrentLogin.mSessionGUID;
            Request.AssetID = App.Instance.Api.SelectedDevice.dbID;


            actLoading.IsRunning = true;
            // The first call returns a result that the second call needs to download the bytes, so
            // these two awaits must stay in this order.
            ReportResult Res = await App.Instance.Api.GetReportRequest(Request);
            Result = await App.Instance.Api.GetReport(Res);

            if (Result == null)
            {
                await App.MakeToast("Unable to retrieve report from this server at the moment");

            }
            else
            {
                string tempFile;

                tempFile = Path.Combine(FileSystem.CacheDirectory, "Report.pdf");
                // The file name is fixed, so an earlier report is deleted and replaced, and the
                // share handler relies on this same path.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }

                File.WriteAllBytes(tempFile, Result);

                mViewModel.SetURI(tempFile);
            }


            actLoading.IsRunning = false;

        }
        catch (Exception ex)
        {
            await App.MakeToast(ex.Message);
        }
        finally
        {
            // This runs after success and after an exception, so the spinner always stops.
            actLoading.IsRunning = false;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true handles the hardware back press here, after the modal page has been
        // popped.
        Application.Current.MainPage.Navigation.PopModalAsync();

        return true;
    }

    private async void Share_Tapped(object sender, EventArgs e)
    {
        var filePath = Path.Combine(FileSystem.CacheDirectory, "Report.pdf");

        var request = new ShareFileRequest
        {
            Title = "Share File",
            File = new ShareFile(filePath)
        };

        try
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(request);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"An error occurred while trying to share the file: {ex.Message}");
        }
    }
    public ICommand MyCommand { get; }

    private void Back_Tapped(object? sender, EventArgs e)
    {
        Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.PopModalAsync();
    }
}
