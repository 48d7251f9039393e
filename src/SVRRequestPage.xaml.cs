/*
 * Drives a multi-page form for one device's request record, which holds customer, vehicle, contact
 * and photo data. The constructor stores the device and attaches a handler to the API's PhotoTaken
 * event. LoadData and NewRequest then fill the editable fields from mRequest, build a fresh mTest
 * for the current session and choose the approval type. LoadRequest instead fetches an existing
 * record and shows it read-only on the summary page, with expiry and alarm controls for active
 * devices. All of them share mRequest, mTypes, mTest and mActiveDevice and pick the visible page
 * by assigning PageIndex, while a drawing board renders each finished stroke into a preview image.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Commissioning;
using Commissioning.Models;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System;
using System.Diagnostics.Metrics;
using System.IO;
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace TeltaBex;

public partial class SVRRequestPage : ContentPage
{
    #region Fields
    /// <summary>
    /// The request being edited or shown. LoadData creates an empty one when it is null, and
    /// NewRequest and LoadRequest replace it with the server's copy. The image stream factories
    /// read this field each time they are invoked, so replacing it changes what they load.
    /// </summary>
    internal SVRRequestModel mRequest;
    /// <summary>
    /// Approval types bound to cmbApprovalType. With exactly one entry, LoadData and NewRequest
    /// select it and copy its ReqType into both mTest and mRequest; otherwise the selection follows
    /// the type stored on the request.
    /// </summary>
    internal List<SVRAvailableTypes> mTypes = new List<SVRAvailableTypes>();
    /// <summary>
    /// Rebuilt on every LoadData and NewRequest from the session GUID, the device AssetID and
    /// Create set to true, so a type chosen earlier does not carry over.
    /// </summary>
    internal SVRTestReqObj mTest;
    /// <summary>
    /// Set by the constructor and replaced by LoadRequest. Its AssetID keys the server fetch and
    /// mTest, and its Name or IMEI labels the page.
    /// </summary>
    private SVRViableDevices mActiveDevice;
    private int mPageIndex;
    private MyTimer mTimer;
    /// <summary>
    /// False after LoadData and NewRequest; true only when LoadRequest finds an existing request.
    /// </summary>
    private bool mReadOnly;
    private CMSVRTest mTestResults;
    private bool mTestOverride;
    private double mWidth;
    private double mStep;
    #endregion

    /// <summary>
    /// Only stores the device and attaches the handler; no form field is filled until LoadData,
    /// NewRequest or LoadRequest runs. Because the API object holds the handler, it keeps a
    /// reference to this page for as long as the handler stays attached.
    /// </summary>
    public SVRRequestPage(SVRViableDevices Device)
    {
        InitializeComponent();
        mActiveDevice = Device;
        App.Instance.Api.SvrApi.PhotoTaken += Api_PhotoTaken;
    }

    #region Functions
    /// <summary>
    /// Fills the editable form from whatever mRequest already holds, without a server call, and
    /// starts on page 0. It needs mActiveDevice, the current login and mRequest.CustomerInfo to be
    /// set, because these reads sit outside any try.
    /// </summary>
    public void LoadData()
    {
        if (mRequest == null)
        {
            mRequest = new Commissioning.Models.SVRRequestModel();
        }
        // The list is bound before an index is chosen, so that SelectedIndex refers to mTypes
        // entries.
        cmbApprovalType.ItemsSource = mTypes;
        // Each photo is shown only when its bytes exist. Install photos are also made visible,
        // while reg photos keep their existing visibility. The factory returns a new MemoryStream
        // on each call, so the image can be read more than once.
        if (mRequest.InstallPhoto1 != null) { imgPhoto1.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto1); }); imgPhoto1.IsVisible = true; }
        if (mRequest.InstallPhoto2 != null) { imgPhoto2.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto2); }); imgPhoto2.IsVisible = true; }
        if (mRequest.InstallPhoto3 != null) { imgPhoto3.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto3); }); imgPhoto3.IsVisible = true; }
        if (mRequest.InstallPhoto4 != null) { imgPhoto4.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto4); }); imgPhoto4.IsVisible = true; }
        if (mRequest.InstallPhoto5 != null) { imgPhoto5.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto5); }); imgPhoto5.IsVisible = true; }
        if (mRequest.RegPhoto1 != null) { imgRegPhoto1.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto1); }); }
        if (mRequest.RegPhoto2 != null) { imgRegPhoto2.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto2); }); }

        // Summary slots 1 and 2 take the two reg photos, and slots 3 to 7 take install photos 1 to
        // 5 in order.
        if (mRequest.RegPhoto1 != null) { imgSummaryPhoto1.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto1); }); }
        if (mRequest.RegPhoto2 != null) { imgSummaryPhoto2.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto2); }); }
        if (mRequest.InstallPhoto1 != null) { imgSummaryPhoto3.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto1); }); }
        if (mRequest.InstallPhoto2 != null) { imgSummaryPhoto4.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto2); }); }
        if (mRequest.InstallPhoto3 != null) { imgSummaryPhoto5.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto3); }); }
        if (mRequest.InstallPhoto4 != null) { imgSummaryPhoto6.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto4); }); }
        if (mRequest.InstallPhoto5 != null) { imgSummaryPhoto7.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto5); }); }
        // The engineer flag comes from the current login rather than from the stored request, so
        // it is overwritten on every load.
        mRequest.EngineerInstall = App.Instance.Api.CurrentLogin.IsEngineerLogin;
        mTest = new Commissioning.Models.SVRTestReqObj { GUID = App.Instance.Api.CurrentLogin.SessionGUID, dbId = mActiveDevice.AssetID, Create = true };
        // Example: when mTypes holds one row, index 0 is selected and its ReqType is written into
        // both mTest and mRequest. With several rows, mRequest.tType is left as stored.
        if (mTypes.Count == 1)
        {
            cmbApprovalType.SelectedIndex = 0;
            mTest.tType = ((SVRAvailableTypes)cmbApprovalType.SelectedItem).ReqType;
            mRequest.tType = mTest.tType;
            PageIndex = 0;
        }
        else
        {
            // A stored tType of None or lower leaves the picker as it is.
            if (mRequest.tType > SVRTypes.None)
            {
                try
                {
                    // Matches on RowID against SVRTypeRowID. When no row matches, FindIndex gives
                    // -1 and the selection empties, SelectedItem becomes null, reading ReqType
                    // throws, and the catch picks index 0.
                    cmbApprovalType.SelectedIndex = mTypes.FindIndex(x => x.RowID == mRequest.SVRTypeRowID);
                    mTest.tType = ((SVRAvailableTypes)cmbApprovalType.SelectedItem).ReqType;
                }
                catch (Exception)
                {
                    cmbApprovalType.SelectedIndex = 0;
                }
            }
            PageIndex = 0;
        }
        mReadOnly = false;
        // Falls back to the IMEI when the device name is null or an empty string.
        if (String.IsNullOrEmpty(mActiveDevice.Name)) { lblDevice.Text = mActiveDevice.IMEI; } else { lblDevice.Text = mActiveDevice.Name; }
        txtCustomerName.Text = mRequest.CustomerInfo.Name;
        txtCustomerPhone.Text = mRequest.CustomerInfo.Phone;
        txtCustomerEmail.Text = mRequest.CustomerInfo.Email;
        txtCustomerAddress1.Text = mRequest.CustomerInfo.Line1;
        txtCustomerAddress2.Text = mRequest.CustomerInfo.Line2;
        txtCustomerCity.Text = mRequest.CustomerInfo.City;
        txtCustomerCounty.Text = mRequest.CustomerInfo.State;
        txtCustomerCountry.Text = mRequest.CustomerInfo.Country;
        txtCustomerPostcode.Text = mRequest.CustomerInfo.PostCode;
        txtCustomnerInsurance.Text = mRequest.InsuranceCompany;
        txtReg.Text = mRequest.VehicleReg;
        txtMake.Text = mRequest.VehicleMake;
        txtModel.Text = mRequest.VehicleModel;
        txtVIN.Text = mRequest.VehicleVIN;
        txtColor.Text = mRequest.VehicleColor;
        txtContact1Name.Text = mRequest.Contact1Name;
        txtContact1Phone1.Text = mRequest.Contact1Phone1;
        txtContact1Phone2.Text = mRequest.Contact1Phone2;
        txtContact1Email.Text = mRequest.Contact1Email;
        txtContact2Name.Text = mRequest.Contact2Name;
        txtContact2Phone1.Text = mRequest.Contact2Phone1;
        txtContact2Phone2.Text = mRequest.Contact2Phone2;
        txtContact2Email.Text = mRequest.Contact2Email;
        txtContact3Name.Text = mRequest.Contact3Name;
        txtContact3Phone1.Text = mRequest.Contact3Phone1;
        txtContact3Phone2.Text = mRequest.Contact3Phone2;
        txtContact3Email.Text = mRequest.Contact3Email;
        txtCompletedBy.Text = mRequest.InstallationCompletedBy;
    }
    #endregion
    #region Form Events
    void imgMenu_Clicked(System.Object sender, System.EventArgs e)
    {
    }
    /// <summary>
    /// async void: callers cannot await it. A device with no request gets an empty one, as the SVR
    /// home page gives it; if filling the form fails, the user is told and the method stops.
    /// </summary>
    private async void NewRequest()
    {
        // The type selection and PageIndex assignment below run only when this whole block
        // completes, so a fetch error or a null CustomerInfo on the server copy leaves the current
        // page unchanged.
        try
        {
            // The fallback model sets CustomerInfo, so the address reads below always have an
            // object to read from.
            mRequest = await App.Instance.Api.SvrApi.GetSVRRequest(mActiveDevice.AssetID, "", "") ?? new SVRRequestModel() { AssetID = mActiveDevice.AssetID, CustomerInfo = new Address() };
            // Sources are assigned for every slot whether or not it has bytes, and visibility is
            // left as it is. Each factory reads the current mRequest whenever the image asks for a
            // stream.
            imgPhoto1.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto1); });
            imgPhoto2.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto2); });
            imgPhoto3.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto3); });
            imgPhoto4.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto4); });
            imgPhoto5.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto5); });
            imgRegPhoto1.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto1); });
            imgRegPhoto2.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto2); });

            imgSummaryPhoto1.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto1); });
            imgSummaryPhoto2.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto2); });
            imgSummaryPhoto3.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto1); });
            imgSummaryPhoto4.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto2); });
            imgSummaryPhoto5.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto3); });
            imgSummaryPhoto6.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto4); });
            imgSummaryPhoto7.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto5); });
            // Sets the login flag and builds a fresh mTest, exactly as LoadData does.
            mRequest.EngineerInstall = App.Instance.Api.CurrentLogin.IsEngineerLogin;
            mTest = new Commissioning.Models.SVRTestReqObj { GUID = App.Instance.Api.CurrentLogin.SessionGUID, dbId = mActiveDevice.AssetID, Create = true };
            mReadOnly = false;
            if (String.IsNullOrEmpty(mActiveDevice.Name)) { lblDevice.Text = mActiveDevice.IMEI; } else { lblDevice.Text = mActiveDevice.Name; }
            txtCustomerName.Text = mRequest.CustomerInfo.Name;
            txtCustomerPhone.Text = mRequest.CustomerInfo.Phone;
            txtCustomerEmail.Text = mRequest.CustomerInfo.Email;
            txtCustomerAddress1.Text = mRequest.CustomerInfo.Line1;
            txtCustomerAddress2.Text = mRequest.CustomerInfo.Line2;
            txtCustomerCity.Text = mRequest.CustomerInfo.City;
            txtCustomerCounty.Text = mRequest.CustomerInfo.State;
            txtCustomerCountry.Text = mRequest.CustomerInfo.Country;
            txtCustomerPostcode.Text = mRequest.CustomerInfo.PostCode;
            txtCustomnerInsurance.Text = mRequest.InsuranceCompany;
            txtReg.Text = mRequest.VehicleReg;
            txtMake.Text = mRequest.VehicleMake;
            txtModel.Text = mRequest.VehicleModel;
            txtVIN.Text = mRequest.VehicleVIN;
            txtColor.Text = mRequest.VehicleColor;
            txtContact1Name.Text = mRequest.Contact1Name;
            txtContact1Phone1.Text = mRequest.Contact1Phone1;
            txtContact1Phone2.Text = mRequest.Contact1Phone2;
            txtContact1Email.Text = mRequest.Contact1Email;
            txtContact2Name.Text = mRequest.Contact2Name;
            txtContact2Phone1.Text = mRequest.Contact2Phone1;
            txtContact2Phone2.Text = mRequest.Contact2Phone2;
            txtContact2Email.Text = mRequest.Contact2Email;
            txtContact3Name.Text = mRequest.Contact3Name;
            txtContact3Phone1.Text = mRequest.Contact3Phone1;
            txtContact3Phone2.Text = mRequest.Contact3Phone2;
            txtContact3Email.Text = mRequest.Contact3Email;
            txtCompletedBy.Text = mRequest.InstallationCompletedBy;
            mRequest.EngineerInstall = App.Instance.Api.CurrentLogin.IsEngineerLogin;
            mTest = new Commissioning.Models.SVRTestReqObj { GUID = App.Instance.Api.CurrentLogin.SessionGUID, dbId = mActiveDevice.AssetID, Create = true };
            mReadOnly = false;
            if (String.IsNullOrEmpty(mActiveDevice.Name)) { lblDevice.Text = mActiveDevice.IMEI; } else { lblDevice.Text = mActiveDevice.Name; }
            txtCustomerName.Text = mRequest.CustomerInfo.Name;
            txtCustomerPhone.Text = mRequest.CustomerInfo.Phone;
            txtCustomerEmail.Text = mRequest.CustomerInfo.Email;
            txtCustomerAddress1.Text = mRequest.CustomerInfo.Line1;
            txtCustomerAddress2.Text = mRequest.CustomerInfo.Line2;
            txtCustomerCity.Text = mRequest.CustomerInfo.City;
            txtCustomerCounty.Text = mRequest.CustomerInfo.State;
            txtCustomerCountry.Text = mRequest.CustomerInfo.Country;
            txtCustomerPostcode.Text = mRequest.CustomerInfo.PostCode;
            txtReg.Text = mRequest.VehicleReg;
            txtMake.Text = mRequest.VehicleMake;
            txtModel.Text = mRequest.VehicleModel;
            txtVIN.Text = mRequest.VehicleVIN;
            txtColor.Text = mRequest.VehicleColor;
            txtContact1Name.Text = mRequest.Contact1Name;
            txtContact1Phone1.Text = mRequest.Contact1Phone1;
            txtContact1Phone2.Text = mRequest.Contact1Phone2;
            txtContact1Email.Text = mRequest.Contact1Email;
            txtContact2Name.Text = mRequest.Contact2Name;
            txtContact2Phone1.Text = mRequest.Contact2Phone1;
            txtContact2Phone2.Text = mRequest.Contact2Phone2;
            txtContact2Email.Text = mRequest.Contact2Email;
            txtContact3Name.Text = mRequest.Contact3Name;
            txtContact3Phone1.Text = mRequest.Contact3Phone1;
            txtContact3Phone2.Text = mRequest.Contact3Phone2;
            txtContact3Email.Text = mRequest.Contact3Email;
            txtCompletedBy.Text = mRequest.InstallationCompletedBy;
            // Restores the editing layout that LoadRequest can change: Next becomes visible with
            // the highlight colour, and Back takes one column beside it.
            btnNext.SetDynamicResource(VisualElement.BackgroundColorProperty, "HighlightColor");
            btnNext.IsVisible = true;
            Grid.SetColumnSpan(btnBack, 1);
            // chkSig starts off for every new request.
            chkSig.IsToggled = false;
        }
        catch (Exception)
        {
            // Returning here skips the type selection and the PageIndex change.
            MessageBox.Show("", "Unable to get the SVR request at the moment");
            return;
        }
        // The new request starts on page 1, whereas LoadData starts on page 0.
        if (mTypes.Count == 1)
        {
            cmbApprovalType.SelectedIndex = 0;
            mTest.tType = ((SVRAvailableTypes)cmbApprovalType.SelectedItem).ReqType;
            mRequest.tType = mTest.tType;
            PageIndex = 1;
        }
        else
        {
            // Unlike LoadData, the match here is on ReqType, and a tType of None leaves the picker
            // as it is.
            if (mRequest.tType > SVRTypes.None)
            {
                // A tType missing from mTypes selects the first entry, the "Select Approval Type"
                // placeholder, as LoadData and LoadRequest do.
                cmbApprovalType.SelectedIndex = Math.Max(mTypes.FindIndex(x => x.ReqType == mRequest.tType), 0);
                mTest.tType = ((SVRAvailableTypes)cmbApprovalType.SelectedItem).ReqType;
            }
            PageIndex = 1;
        }
    }

    /// <summary>
    /// Runs after each stroke and re-renders the whole board as a 300 by 300 image for ImageView.
    /// The work is dispatched through the preview's dispatcher so the source is set on the UI
    /// thread, and the awaits inside the lambda keep the event handler from blocking.
    /// </summary>
    private void DrawBoard_DrawingLineCompleted(object sender, DrawingLineCompletedEventArgs e)
    {
        ImageView.Dispatcher.Dispatch(async () =>
        {
            using var lDrawing = await DrawBoard.GetImageStream(300, 300);
            // The image is kept as bytes, so each read of the source gets a fresh stream.
            using var stream = new MemoryStream();
            await lDrawing.CopyToAsync(stream);
            byte[] lImage = stream.ToArray();
            ImageView.Source = ImageSource.FromStream(() => new MemoryStream(lImage));
        });

    }

    /// <summary>
    /// Removes only the strokes; ImageView keeps its last preview because this method does not
    /// touch it.
    /// </summary>
    private void OnClearButtonClicked(object sender, EventArgs e)
    {
        DrawBoard.Lines.Clear();
    }

    /// <summary>
    /// Shows an existing request read-only on the summary page (PageIndex 9) for the given device.
    /// A failure is caught and shown, and the loading spinner is always stopped in finally.
    /// </summary>
    protected async void LoadRequest(SVRViableDevices Device)
    {
        try
        {
            // mActiveDevice is replaced before the fetch, so it points at the new device even when
            // the fetch fails or returns nothing.
            mActiveDevice = Device;
            // The spinner starts and the active-device frame is hidden; the status check below
            // decides whether the frame shows again.
            actLoading.IsRunning = true;
            frmActive.IsVisible = false;
            mRequest = await App.Instance.Api.SvrApi.GetSVRRequest(Device.AssetID, "", "");
            // A null result is not reported: the frame stays hidden, the page does not change, and
            // the finally block stops the spinner.
            if (mRequest != null)
            {
                mReadOnly = true;
                // Looks up the type by ReqType. When nothing matches, index 0 is selected and the
                // label reads "Unknown"; otherwise that entry is selected and its ReqDesc is
                // shown.
                var type = mTypes.Find(x => x.ReqType == mRequest.tType);
                if (type == null)
                {
                    cmbApprovalType.SelectedIndex = 0;
                }
                else
                {
                    cmbApprovalType.SelectedItem = type;
                }
                if (type == null)
                {
                    lblApproval.Text = "Unknown";
                }
                else
                {
                    lblApproval.Text = type.ReqDesc;
                }
                // Fills the summary labels rather than the editable text boxes, so the txt fields
                // keep whatever they held before.
                lblCustomerName.Text = mRequest.CustomerInfo.Name;
                lblCustomerPhone.Text = mRequest.CustomerInfo.Phone;
                lblCustomerEmail.Text = mRequest.CustomerInfo.Email;
                lblCustomerAddress1.Text = mRequest.CustomerInfo.Line1;
                lblCustomerAddress2.Text = mRequest.CustomerInfo.Line2;
                lblCustomerCity.Text = mRequest.CustomerInfo.City;
                lblCustomerCounty.Text = mRequest.CustomerInfo.State;
                lblCustomerCountry.Text = mRequest.CustomerInfo.Country;
                lblCustomerPostcode.Text = mRequest.CustomerInfo.PostCode;
                lblReg.Text = mRequest.VehicleReg;
                lblMake.Text = mRequest.VehicleMake;
                lblModel.Text = mRequest.VehicleModel;
                lblVIN.Text = mRequest.VehicleVIN;
                lblColor.Text = mRequest.VehicleColor;
                lblContact1Name.Text = mRequest.Contact1Name;
                lblContact1Phone1.Text = mRequest.Contact1Phone1;
                lblContact1Email.Text = mRequest.Contact1Email;
                lblContact1Phone2.Text = mRequest.Contact1Phone2;
                lblContact2Name.Text = mRequest.Contact2Name;
                lblContact2Phone1.Text = mRequest.Contact2Phone1;
                lblContact2Phone2.Text = mRequest.Contact2Phone2;
                lblContact2Email.Text = mRequest.Contact2Email;
                lblContact3Name.Text = mRequest.Contact3Name;
                lblContact3Phone1.Text = mRequest.Contact3Phone1;
                lblContact3Phone2.Text = mRequest.Contact3Phone2;
                lblContact3Email.Text = mRequest.Contact3Email;
                // Only the two reg photos and the first install photo go into the summary here;
                // slots 4 to 7 keep any earlier source.
                imgSummaryPhoto1.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto1); });
                imgSummaryPhoto2.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.RegPhoto2); });
                imgSummaryPhoto3.Source = ImageSource.FromStream(() => { return new MemoryStream(mRequest.InstallPhoto1); });
                PageIndex = 9;
                btnBack.Text = "Back";
                // A pending request gets a second button, Cancel Request, which shares the row
                // with Back. Otherwise Next is hidden and Back spans both columns alone.
                if (mRequest.Pending)
                {
                    btnNext.IsVisible = true;
                    Grid.SetColumnSpan(btnBack, 1);
                    btnNext.Text = "Cancel Request";
                    btnNext.BackgroundColor = Color.FromHex("D9534F");
                    btnNext.SetDynamicResource(VisualElement.BackgroundColorProperty, "WarningColor");
                }
                else
                {
                    btnNext.IsVisible = false;
                    Grid.SetColumnSpan(btnBack, 2);
                }
                // Only Active or Alarm devices get the expiry line and the alarm buttons; for any
                // other status, frmActive stays hidden as set at the start of this method.
                if (Device.Status == SVRStatus.Active || Device.Status == SVRStatus.Alarm)
                {
                    // ActiveExpires is a string parsed with the current culture. A parsed value is
                    // compared with local now and gets the warning colour when it is past and the
                    // highlight colour otherwise. Text that does not parse is shown raw after
                    // "Expires ", with the label colour left unchanged.
                    if (DateTime.TryParse(Device.ActiveExpires, out DateTime ExpiryDate))
                    {
                        if (ExpiryDate < DateTime.Now)
                        {
                            lblExpiry.Text = "Expired " + ExpiryDate.ToString("ddd dd MMM yyyy HH:mm");
                            lblExpiry.SetDynamicResource(Label.TextColorProperty, "WarningColor");
                        }
                        else
                        {
                            lblExpiry.Text = "Expires " + ExpiryDate.ToString("ddd dd MMM yyyy HH:mm");
                            lblExpiry.SetDynamicResource(Label.TextColorProperty, "HighlightColor");
                        }
                    }
                    else
                    {
                        lblExpiry.Text = "Expires " + Device.ActiveExpires;
                    }
                    // In Alarm only btnActiveAlarm shows; in Active, btnDelayAlarm and
                    // btnActivateAlarm show instead.
                    btnDelayAlarm.IsVisible = !(Device.Status == SVRStatus.Alarm);
                    btnActiveAlarm.IsVisible = Device.Status == SVRStatus.Alarm;
                    btnActivateAlarm.IsVisible = !(Device.Status == SVRStatus.Alarm);
                    frmActive.IsVisible = true;
                }
            }
        }
        catch (Exception ex)
        {
            ex.ToString();
            // The exception detail is neither kept nor shown; the user sees only a generic
            // message.
            MessageBox.Show("", "Unable to get SVR data at the moment");
        }
        finally
        {
            actLoading.IsRunning = false;
        }
    }
    #endregion
}
