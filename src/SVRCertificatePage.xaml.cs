/*
 * Shows a PDF certificate passed in as bytes on a modal page. LoadPage writes the bytes to
 * Cert.pdf in the app cache, replacing any earlier copy, and gives that path to the view model,
 * which is set as the binding context. The share handler reads the same cache path, so it relies
 * on LoadPage having written the file first. The back, close and hardware back actions each pop
 * the modal.
 */
using Maui.PDFView;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
namespace TeltaBex;
public partial class SVRCertificatePage : ContentPage
{
    public System.Windows.Input.ICommand MyCommand { get; }
    SVRCertificatePageViewModel mViewModel = new SVRCertificatePageViewModel();
    int mAsset = 0;
    public SVRCertificatePage(int Asset, byte[] Cert)
    {
        InitializeComponent();
        LoadPage(Asset, Cert);
    }

    private void Back_Tapped(object sender, EventArgs e)
    {
        App.Current.MainPage.Navigation.PopModalAsync();
    }
	protected override bool OnBackButtonPressed()
	{
        
        App.Current.MainPage.Navigation.PopModalAsync();
        // Returning true marks the hardware back press as handled, so only the modal pop above
        // runs and not the platform's default back navigation.
        return true;
    }
    private async void Share_Tapped(object sender, EventArgs e)
    {
        // This fixed name must match the one LoadPage writes; when no bytes were given, it points
        // at a Cert.pdf left from an earlier load, or at no file.
        var cachepath = Path.Combine(FileSystem.CacheDirectory, "Cert.pdf");
        var newFile = new ShareFileRequest
        {
            Title = "Share File",
            File = new ShareFile(cachepath)
        };

        try
        {
            await Share.Default.RequestAsync(newFile);
        }
        catch (Exception ex)
        {
            Console.WriteLine("An error occurred while trying to share the file: " + ex.Message);
        }
    }
    private async void LoadPage(int Asset, byte[] lReport)
    {
        TapGestureRecognizer tgrWeb = new TapGestureRecognizer();
        UrlWebViewSource html = new UrlWebViewSource();

        try
        {
            actLoading.IsRunning = true;
            TapGestureRecognizer backTapped = new TapGestureRecognizer();
            this.BindingContext = mViewModel;
            lblTitle.Text = "SVR Certificate";

            // Null bytes skip the write and only raise a toast, while an empty array still writes
            // an empty file.
            if (lReport != null)
            {
                string cachepath = Path.Combine(FileSystem.CacheDirectory, "Cert.pdf");
                if(File.Exists(cachepath))
                {
                    File.Delete(cachepath);
                }
				File.WriteAllBytes(cachepath, lReport);

				// The path is set only after the write returns, so the viewer is never pointed at
				// a partly written file.
				mViewModel.SetURI(cachepath);

			}
            else
            {
				await App.MakeToast("Unable to retrieve report from this server at the moment", CommunityToolkit.Maui.Core.ToastDuration.Long);
			}

			actLoading.IsRunning = false;
		}
        catch (Exception ex)
        {
			await App.MakeToast(ex.Message, CommunityToolkit.Maui.Core.ToastDuration.Long);
		}
        finally
        {
            // Runs on both paths, so the spinner stops even when an exception raises a toast.
            actLoading.IsRunning = false;
        }
    }
	private void Close_Clicked(object sender, EventArgs e)
	{
		App.Current.MainPage.Navigation.PopModalAsync();
	}
}
