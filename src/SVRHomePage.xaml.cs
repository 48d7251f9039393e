using CommunityToolkit.Maui.Alerts;
using Commissioning.Models;
using CommunityToolkit.Maui.Core;

namespace TeltaBex;

public partial class SVRHomePage : ContentPage
{
    int mPageIndex;

    double mStep;

    double mWidth;

    SVRRequestModel mRequest;

    SVRTestReqObj mTest;
    List<SVRAvailableTypes> mTypes = new List<SVRAvailableTypes>();

    bool mReadOnly;

    MyTimer mTimer;

    MyTimer mPoller;

    CMSVRTest mTestResults;

    SVRSignatureModel mSig;

    bool mTestOverride;


    SVRViableDevices mActiveDevice;

    /// <summary>
    /// Create the SVR Home Page
    /// </summary>
    public SVRHomePage()
    {
        InitializeComponent();
        LoadPage();

    }

    /// <summary>
    /// Allows a technician to search for a device
    /// </summary>
    /// <returns></returns>
    public async Task EngSearch()
    {
        try
        {
            // An asset id of zero makes the lookup use the account and IMEI text instead; either
            // box may be empty.
            SVRRequestModel Req = await App.Instance.Api.SvrApi.GetSVRRequest(0, txtSrchAccount.Text, txtSrchIMEI.Text);

            if(Req != null)
            {
                // The search returns only a request, so a minimal device carrying its asset id and
                // the name of the account's device of that id is built to open the request page.
                SVRViableDevices Svr = new SVRViableDevices() { AssetID = Req.AssetID, Name = Req.Asset?.Name };
                SVRRequestPage Page = new SVRRequestPage(Svr);
                Page.mRequest = Req;
                Page.mTypes = await App.Instance.Api.SvrApi.GetSVRApprovalTypes(Req.AssetID);
                // Create is set to true for the test request, tied to the current session and to
                // this asset.
                Page.mTest = new SVRTestReqObj()
                {
                    GUID = App.Instance.Api.CurrentLogin.mSessionGUID,
                    dbId = Req.AssetID,
                    Create = true
                };

                // LoadData is called after the request, types and test fields are set, since it
                // reads them to fill the page.
                Page.LoadData();
                await Navigation.PushModalAsync(Page);
            }
            else
                App.MakeToast("Device not found, please try again", ToastDuration.Long);
        }
        catch(Exception a)
        {
            App.MakeToast("Unable to get SVR data, please try again", ToastDuration.Long);
        }
    }

    private async void DevSearch_Clicked(object sender, EventArgs e)
    {
        EngSearch();
    }

    /// <summary>
    /// Called when the page appears on the display
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void ContentPage_Appearing(object? sender, EventArgs e)
    {
        await LoadDevices();

    }

    /// <summary>
    /// Load all of the SVR devices
    /// </summary>
    /// <returns></returns>
    private async Task LoadDevices()
    {
        try
        {
            actLoading.IsRunning = true;

            SVRRequestObj Obj = new SVRRequestObj()
            {

            };

            // The list is cleared here and refilled by the poll call, which is not awaited, so the
            // indicator stops before the data arrives.
            lvwStatus.ItemsSource = null;

            SVRListPolled();
        }
        catch (Exception a)
        {
        }
        finally
        {
            actLoading.IsRunning = false;
        }

    }

    /// <summary>
    /// Setup the Page
    /// </summary>
    private async void LoadPage()
    {
        try
        {
            //Setup the SVR List Polling
            mPoller = new MyTimer(TimeSpan.FromSeconds(15), () => { SVRListPolled(); });
            mPoller.Start();

            //If Engineer is logged in then allow search by account/imei
            if (App.Instance.Api.CurrentLogin.IsEngineerLogin || App.Instance.Api.CurrentLogin.SecurityResult.SuperAdmin)
                SearchGrid.IsVisible = true;
            else
                SearchGrid.IsVisible = false;
        }
        catch (Exception a)
        {
            a.ToString();
        }
    }

    /// <summary>
    /// Close the Page
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Close_Clicked(object sender, EventArgs e)
    {
        Back();
    }

    /// <summary>
    /// Called by the Timer
    /// </summary>
    private async void SVRListPolled()
    {
        try
        {
            SVRRequestObj Obj = new SVRRequestObj()
            {

            };

            lvwStatus.IsVisible = true;

            var ViableDevices = await App.Instance.Api.SvrApi.GetSVRViableDevices(Obj);

            // An empty or null result keeps the previous list on screen rather than clearing it,
            // so a failed poll does not blank the page.
            if(ViableDevices != null && ViableDevices.Count > 0)
            {
                // Nulling the source first forces the ListView to rebuild the rows even when the
                // same list instance comes back.
                lvwStatus.ItemsSource = null;
                lvwStatus.ItemsSource = ViableDevices;
            }
        }
        catch(Exception e)
        {

        }
    }

    /// <summary>
    /// Called when a Button from the list has been clicked
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void Status_Clicked(object sender, EventArgs e)
    {
        // The running indicator doubles as a busy flag, so a second tap while a page is being
        // loaded is ignored. It is reset only after the awaited navigation returns.
        if(!actLoading.IsRunning)
        {
            Button b = (Button)sender;
            actLoading.IsEnabled = true;
            actLoading.IsRunning = true;
            // The button sits in the row Grid, whose parent is the ViewCell carrying the bound
            // device; changing the item template nesting breaks this lookup.
            Grid g = (Grid)b.Parent;

            // Rows whose status is PendingPayment, or any status not checked below, do nothing on
            // click. Active, PendingApproval and Alarm all open the same info page; only CanApply
            // opens the request form.
            if(g.Parent.BindingContext is SVRViableDevices && ((SVRViableDevices)g.Parent.BindingContext).Status == SVRStatus.PendingPayment)
            {
                //Do Nothing
            }
            else if(g.Parent.BindingContext is SVRViableDevices && ((SVRViableDevices)g.Parent.BindingContext).Status == SVRStatus.CanApply)
            {
                await NewRequest((SVRViableDevices)g.Parent.BindingContext);
            }
            else if (g.Parent.BindingContext is SVRViableDevices && ((SVRViableDevices)g.Parent.BindingContext).Status == SVRStatus.Active)
            {
                await LoadRequest((SVRViableDevices)g.Parent.BindingContext);
            }
            else if (g.Parent.BindingContext is SVRViableDevices && ((SVRViableDevices)g.Parent.BindingContext).Status == SVRStatus.PendingApproval)
            {
                await LoadRequest((SVRViableDevices)g.Parent.BindingContext);
            }
            else if (g.Parent.BindingContext is SVRViableDevices && ((SVRViableDevices)g.Parent.BindingContext).Status == SVRStatus.Alarm)
            {
                await LoadRequest((SVRViableDevices)g.Parent.BindingContext);
            }

            actLoading.IsEnabled = false;
            actLoading.IsRunning = false;
        }
    }

    /// <summary>
    /// Create a New Request
    /// </summary>
    /// <param name="Device"></param>
    /// <returns></returns>
    private async Task NewRequest(SVRViableDevices Device)
    {
        try
        {
            SVRRequestPage Page = new SVRRequestPage(Device);
            Page.mRequest = await App.Instance.Api.SvrApi.GetSVRRequest(Device.AssetID, "", "");

            // A device with no existing request gets an empty one with a blank customer address,
            // so the form opens ready to fill in.
            if (Page.mRequest == null)
            {
                Page.mRequest = new SVRRequestModel()
                {
                    AssetID = Device.AssetID,
                    CustomerInfo = new Address()

                };
            }

            Page.mTypes = await App.Instance.Api.SvrApi.GetSVRApprovalTypes(Device.AssetID);
            Page.mTest = new SVRTestReqObj()
            {
                GUID = App.Instance.Api.CurrentLogin.mSessionGUID,
                dbId = Device.AssetID,
                Create = true
            };

            Page.LoadData();
            await Navigation.PushModalAsync(Page);
        }
        catch (Exception a)
        {
            App.MakeToast("Unable to get SVR data, please try again", ToastDuration.Long);
        }
    }

    /// <summary>
    /// Load Existing Request
    /// </summary>
    /// <param name="Device"></param>
    /// <returns></returns>
    private async Task LoadRequest(SVRViableDevices Device)
    {
        try
        {
            SVRInfoPage Page = new SVRInfoPage(Device);
            Page.mRequest = await App.Instance.Api.SvrApi.GetSVRRequest(Device.AssetID, "", "");

            // With no stored request, the info page still opens using an empty request for this
            // asset.
            if (Page.mRequest == null)
            {
                Page.mRequest = new SVRRequestModel()
                {
                    AssetID = Device.AssetID,
                    CustomerInfo = new Address()

                };
            }

            Page.LoadData();
            await Navigation.PushModalAsync(Page);
        }
        catch (Exception a)
        {
            App.MakeToast("Unabel to get SVR data, please try again", ToastDuration.Long);
        }
    }

    private void imgMenu_Clicked(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Back button, closes the page
    /// </summary>
    private async void Back()
    {
        // The list is no longer polled once the page is closed.
        mPoller.Stop();
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Handle the back button press
    /// </summary>
    /// <returns></returns>
    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the platform default; the page is popped as a modal instead.
        Back();
        return true;
    }

    /// <summary>
    /// Clears the list selection
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ThatchamStatus_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // Clearing the selection lets the same row be tapped again and keeps rows from staying
        // highlighted; actions come from the row button.
        lvwStatus.SelectedItem = null;
    }

    /// <summary>
    /// Called when the page is no longer appearing
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ContentPage_Disappearing(object? sender, EventArgs e)
    {
    }
}
