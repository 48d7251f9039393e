/*
 * Drives the SVR request page's actions: it shows live test status, submits the request, uploads
 * or clears its photos, and checks each wizard step while copying its input into mRequest and onto
 * the summary labels. It also opens the certificate and alarm delay pages and raises an alarm for
 * a chosen emergency contact. mRequest is the shared model, and the photo calls send the Id that a
 * successful SubmitSVR writes into it. actLoading.IsRunning serves as both the spinner and a busy
 * flag: the certificate, alarm delay and alarm activation handlers refuse to start while it is
 * set. frmActivate is the contact picker overlay that CreateAlarm_Clicked shows and the alarm
 * handlers hide.
 */
using Commissioning.Models;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls.Shapes;
using Newtonsoft.Json;
using System.Timers;
using Timer = System.Timers.Timer;

namespace TeltaBex;

public partial class SVRRequestPage : ContentPage
{

    #region [---- UI ----]
    /// <summary>
    /// Shows one status snapshot on the test labels. A null Status leaves the labels as they are,
    /// and any exception is swallowed, so a bad snapshot never interrupts the page.
    /// </summary>
    private void UpdateTestStatus(SVRTestCurrentStatus Status)
    {
        try
        {
            if (Status != null)
            {
                lblTestTime.Text = Status.Time;

                // A battery reading of exactly 0 is treated as no reading and blanks the label;
                // for example, 85 shows as "85%".
                if (Status.InternalBattery == 0)
                    lblTestBattery.Text = "";
                else
                    lblTestBattery.Text = Status.InternalBattery.ToString() + "%";

                // A voltage of 0.0 blanks the label. Otherwise "0.##" keeps at most two decimals
                // and drops trailing zeros, so 12.456 shows as "12.46v" and 12.0 as "12v".
                if (Status.Voltage == 0.0)
                    lblTestVoltage.Text = "";
                else
                    lblTestVoltage.Text = Status.Voltage.ToString("0.##") + "v";

                if (Status.IgnOn)
                {
                    lblTestIgnition.Text = "\uF058";
                    // The colour is set as a dynamic resource and not as a fixed value, so the
                    // label follows any later change to the HighlightColor or WarningColor
                    // resource.
                    lblTestIgnition.SetDynamicResource(Label.TextColorProperty, "HighlightColor");
                }
                else
                {
                    lblTestIgnition.Text = "\uF057";
                    lblTestIgnition.SetDynamicResource(Label.TextColorProperty, "WarningColor");
                }

                // GPS uses the same pair of glyphs and colour keys as ignition, so the two
                // indicators stay visually consistent.
                if (Status.GPSOK)
                {
                    lblTestGPS.Text = "\uF058";
                    lblTestGPS.SetDynamicResource(Label.TextColorProperty, "HighlightColor");
                }
                else
                {
                    lblTestGPS.Text = "\uF057";
                    lblTestGPS.SetDynamicResource(Label.TextColorProperty, "WarningColor");
                }
            }
        }
        catch (Exception) { }
    }
    #endregion

    /// <summary>
    /// Submits the request and returns true only when the server reports SubmittedOK. A null result
    /// or an exception shows a retry message and returns false. The spinner is always stopped in
    /// finally.
    /// </summary>
    private async Task<bool> SubmitSVR(SVRRequestModel lRequest)
    {
        // Stays null if the call throws, so only a completed call can reach the SubmittedOK check.
        SVRRequestResult lRequestResult = null;
        bool lResult = false;

        try
        {
            actLoading.IsRunning = true;
            lRequestResult = await App.Instance.Api.SvrApi.SubmitSVRRequest(lRequest, false);

            // A null result gets the generic retry message. A result whose SubmittedOK is not true
            // shows the server's Message only while mRequest.ReadyForApproval is true; otherwise
            // it returns false with no message.
            if (lRequestResult == null)
                MessageBox.Show("", "Unable to submit your SVR request at the moment. please try again...");
            else
                if (lRequestResult.SubmittedOK == true)
                {
                    lResult = true;
                    // The returned database id goes onto mRequest, and the photo upload and clear
                    // calls then send it as RequestId.
                    mRequest.Id = lRequestResult.databaseId;
                }
                else
                    if (mRequest.ReadyForApproval == true)
                    MessageBox.Show("Unable to Submit", lRequestResult.Message);


        }
        catch (Exception) { MessageBox.Show("", "Unable to submit your SVR request at the moment. please try again..."); }
        finally { actLoading.IsRunning = false; }

        return lResult;
    }

    /// <summary>
    /// Uploads photos for the request. PhotoID 0 covers every slot, and 1 to 7 select one slot: 1
    /// and 2 are the front and rear registration photos, and 3 to 7 are install photos 1 to 5. For
    /// example, PhotoID 3 uploads only InstallPhoto1 and passes index 1. A slot is skipped when it
    /// has no image or already holds a guid, so a repeat call sends only the photos that failed or
    /// are new. One failed slot does not stop the later slots, but an exception ends the run. Any
    /// failure shows a single toast and returns false.
    /// </summary>
    private async Task<bool> SubmitSVRPhotos(int PhotoID)
    {
        bool r = true;
        SVRRequestObj lPhoto;

        try
        {
            // One request object, carrying the asset and the request Id, is shared by every slot
            // upload in this call.
            lPhoto = new SVRRequestObj();
            lPhoto.AssetID = mRequest.AssetID;
            lPhoto.RequestId = mRequest.Id;


            #region [---- Request Photos ----]
            if (PhotoID == 0 || PhotoID == 1)
                if (mRequest.RegPhoto1 != null && string.IsNullOrEmpty(mRequest.RegPhoto1Base64Guid))
                {
                    // The returned guid is stored directly, so a failed upload leaves the guid
                    // empty and the slot is picked up again on the next call. The registration
                    // photos pass index 0 and the install photos pass 1 to 5.
                    mRequest.RegPhoto1Base64Guid = await App.Instance.Api.SvrApi.SubmitSVRPhoto(lPhoto, mRequest.RegPhoto1, SVRPhoto.Front, mRequest.AssetID, false, 0);
                    if (string.IsNullOrEmpty(mRequest.RegPhoto1Base64Guid))
                        r = false;
                }

            if (PhotoID == 0 || PhotoID == 2)
                if (mRequest.RegPhoto2 != null && string.IsNullOrEmpty(mRequest.RegPhoto2Base64Guid))
                {
                    mRequest.RegPhoto2Base64Guid = await App.Instance.Api.SvrApi.SubmitSVRPhoto(lPhoto, mRequest.RegPhoto2, SVRPhoto.Rear, mRequest.AssetID, false, 0);
                    if (string.IsNullOrEmpty(mRequest.RegPhoto2Base64Guid))
                        r = false;
                }

            if (PhotoID == 0 || PhotoID == 3)
                if (mRequest.InstallPhoto1 != null && string.IsNullOrEmpty(mRequest.InstallPhoto1Base64Guid))
                {
                    mRequest.InstallPhoto1Base64Guid = await App.Instance.Api.SvrApi.SubmitSVRPhoto(lPhoto, mRequest.InstallPhoto1, SVRPhoto.Install, mRequest.AssetID, false, 1);
                    if (string.IsNullOrEmpty(mRequest.InstallPhoto1Base64Guid))
                        r = false;
                }

            if (PhotoID == 0 || PhotoID == 4)
                if (mRequest.InstallPhoto2 != null && string.IsNullOrEmpty(mRequest.InstallPhoto2Base64Guid))
                {
                    mRequest.InstallPhoto2Base64Guid = await App.Instance.Api.SvrApi.SubmitSVRPhoto(lPhoto, mRequest.InstallPhoto2, SVRPhoto.Install, mRequest.AssetID, false, 2);
                    if (string.IsNullOrEmpty(mRequest.InstallPhoto2Base64Guid))
                        r = false;
                }

            if (PhotoID == 0 || PhotoID == 5)
                if (mRequest.InstallPhoto3 != null && string.IsNullOrEmpty(mRequest.InstallPhoto3Base64Guid))
                {
                    mRequest.InstallPhoto3Base64Guid = await App.Instance.Api.SvrApi.SubmitSVRPhoto(lPhoto, mRequest.InstallPhoto3, SVRPhoto.Install, mRequest.AssetID, false, 3);
                    if (string.IsNullOrEmpty(mRequest.InstallPhoto3Base64Guid))
                        r = false;
                }

            if (PhotoID == 0 || PhotoID == 6)
                if (mRequest.InstallPhoto4 != null && string.IsNullOrEmpty(mRequest.InstallPhoto4Base64Guid))
                {
                    mRequest.InstallPhoto4Base64Guid = await App.Instance.Api.SvrApi.SubmitSVRPhoto(lPhoto, mRequest.InstallPhoto4, SVRPhoto.Install, mRequest.AssetID, false, 4);
                    if (string.IsNullOrEmpty(mRequest.InstallPhoto4Base64Guid))
                        r = false;
                }

            if (PhotoID == 0 || PhotoID == 7)
                if (mRequest.InstallPhoto5 != null && string.IsNullOrEmpty(mRequest.InstallPhoto5Base64Guid))
                {
                    mRequest.InstallPhoto5Base64Guid = await App.Instance.Api.SvrApi.SubmitSVRPhoto(lPhoto, mRequest.InstallPhoto5, SVRPhoto.Install, mRequest.AssetID, false, 5);
                    if (string.IsNullOrEmpty(mRequest.InstallPhoto5Base64Guid))
                        r = false;
                }

            #endregion

        }
        catch (Exception) { r = false; }

        // Only one toast is shown, however many slots failed.
        if (r == false)
            App.MakeToast("Error uploading photo, please check your internet connection and try again...", ToastDuration.Short);

        return r;
    }

    /// <summary>
    /// Clears photos on the server, using the same PhotoID mapping as SubmitSVRPhotos. Success here
    /// is the reverse of uploading: each slot's stored guid is replaced with the call's result, and
    /// a non-empty result counts as a failure. Slots are cleared whether or not an image or guid is
    /// present. A cleared slot is left with an empty guid, so a later SubmitSVRPhotos will upload
    /// it again if its image is still set.
    /// </summary>
    private async Task<bool> ClearSVRPhotos(int PhotoID)
    {
        bool r = true;
        SVRRequestObj lPhoto;

        try
        {
            lPhoto = new SVRRequestObj();
            lPhoto.AssetID = mRequest.AssetID;
            lPhoto.RequestId = mRequest.Id;


            #region [---- Request Photos ----]
            if (PhotoID == 0 || PhotoID == 1)
            {
                // The result overwrites the stored guid even on failure, so mRequest always holds
                // whatever the server last returned for the slot.
                mRequest.RegPhoto1Base64Guid = await App.Instance.Api.SvrApi.ClearSVRPhoto(lPhoto, mRequest.RegPhoto1, SVRPhoto.Front, mRequest.AssetID, 0);
                if (!string.IsNullOrEmpty(mRequest.RegPhoto1Base64Guid))
                    r = false;
            }

            if (PhotoID == 0 || PhotoID == 2)
            {
                mRequest.RegPhoto2Base64Guid = await App.Instance.Api.SvrApi.ClearSVRPhoto(lPhoto, mRequest.RegPhoto2, SVRPhoto.Rear, mRequest.AssetID, 0);
                if (!string.IsNullOrEmpty(mRequest.RegPhoto2Base64Guid))
                    r = false;
            }

            if (PhotoID == 0 || PhotoID == 3)
            {
                mRequest.InstallPhoto1Base64Guid = await App.Instance.Api.SvrApi.ClearSVRPhoto(lPhoto, mRequest.InstallPhoto1, SVRPhoto.Install, mRequest.AssetID, 1);
                if (!string.IsNullOrEmpty(mRequest.InstallPhoto1Base64Guid))
                    r = false;
            }

            if (PhotoID == 0 || PhotoID == 4)
            {
                mRequest.InstallPhoto2Base64Guid = await App.Instance.Api.SvrApi.ClearSVRPhoto(lPhoto, mRequest.InstallPhoto2, SVRPhoto.Install, mRequest.AssetID, 2);
                if (!string.IsNullOrEmpty(mRequest.InstallPhoto2Base64Guid))
                    r = false;
            }

            if (PhotoID == 0 || PhotoID == 5)
            {
                mRequest.InstallPhoto3Base64Guid = await App.Instance.Api.SvrApi.ClearSVRPhoto(lPhoto, mRequest.InstallPhoto3, SVRPhoto.Install, mRequest.AssetID, 3);
                if (!string.IsNullOrEmpty(mRequest.InstallPhoto3Base64Guid))
                    r = false;
            }

            if (PhotoID == 0 || PhotoID == 6)
            {
                mRequest.InstallPhoto4Base64Guid = await App.Instance.Api.SvrApi.ClearSVRPhoto(lPhoto, mRequest.InstallPhoto4, SVRPhoto.Install, mRequest.AssetID, 4);
                if (!string.IsNullOrEmpty(mRequest.InstallPhoto4Base64Guid))
                    r = false;
            }

            if (PhotoID == 0 || PhotoID == 7)
            {
                mRequest.InstallPhoto5Base64Guid = await App.Instance.Api.SvrApi.ClearSVRPhoto(lPhoto, mRequest.InstallPhoto5, SVRPhoto.Install, mRequest.AssetID, 5);
                if (!string.IsNullOrEmpty(mRequest.InstallPhoto5Base64Guid))
                    r = false;
            }

            #endregion

        }
        catch (Exception) { r = false; }

        // Any slot that still holds a guid, or any exception, gives one toast and returns false.
        if (r == false)
            App.MakeToast("Error clearing photo, please check your internet connection and try again...", ToastDuration.Short);

        return r;
    }

    private async void Next_Clicked(object sender, EventArgs e)
    {
        Next();
    }

    private async void Cancel_Clicked(object sender, EventArgs e)
    {
        await Back();
    }

    /// <summary>
    /// Returning true consumes the hardware back press. The page then closes only if the user
    /// confirms the prompt in CancelSVR, which runs without being awaited.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        CancelSVR();

        return true;
    }

    /// <summary>
    /// Pops the modal page only when the user answers yes; a no leaves the request and page
    /// untouched.
    /// </summary>
    private async void CancelSVR()
    {
        if (await MessageBox.YesNoPrompt("Cancel SVR", "Do you want to cancel current SVR application?"))
            await Navigation.PopModalAsync();
    }
    private void GoHome()
    {
        try
        {
            // The timer is stopped before the page is popped, so it does not keep firing after the
            // page has gone. Exceptions from either step are swallowed.
            if (mTimer != null) mTimer.Stop();
            Navigation.PopModalAsync();    // take user back to existing home page
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Checks the wizard step at PageIndex. On success it copies that step's inputs into mRequest
    /// and onto the matching summary labels. It returns false after showing a message on the first
    /// failed check. Indexes with no case, such as 3 to 5, pass with nothing copied. Values written
    /// before a later check fails stay in mRequest.
    /// </summary>
    private bool ValidateRequest(int PageIndex)
    {
        switch (PageIndex)
        {
            case 0:
                // Index 0 is the "Select Approval Type" placeholder, not a type.
                if (cmbApprovalType.SelectedIndex > 0 && cmbApprovalType.SelectedItem is SVRAvailableTypes)
                {
                    // The chosen type's ReqType is written to both mTest and mRequest, so the test
                    // and the request use the same type.
                    mTest.tType = ((SVRAvailableTypes)cmbApprovalType.SelectedItem).ReqType;
                    if (cmbApprovalType.SelectedIndex > 0)
                    {
                        mRequest.SVRTypeRowID = (cmbApprovalType.SelectedItem as SVRAvailableTypes).RowID;
                        mRequest.tType = (cmbApprovalType.SelectedItem as SVRAvailableTypes).ReqType;
                    }

                    // The insurance company is optional and is copied even when empty.
                    mRequest.InsuranceCompany = txtCustomnerInsurance.Text;
                    lblApproval.Text = ((SVRAvailableTypes)cmbApprovalType.SelectedItem).ToString();
                    lblInsuranceComp.Text = mRequest.InsuranceCompany;
                }
                else
                {
                    MessageBox.Show("", "Please select an approval type");
                    return false;
                }

                break;

            case 1:
                #region[---- Customer ----]
                // Name is the only required customer field; the phone, email and address fields
                // are copied as entered, including empty ones.
                if (string.IsNullOrEmpty(txtCustomerName.Text))
                {
                    MessageBox.Show("", "Please enter name"); return false;
                }
                mRequest.CustomerInfo.Name = txtCustomerName.Text;
                lblCustomerName.Text = txtCustomerName.Text;

                mRequest.CustomerInfo.Phone = txtCustomerPhone.Text;
                mRequest.CustomerInfo.Email = txtCustomerEmail.Text;
                mRequest.CustomerInfo.Line1 = txtCustomerAddress1.Text;
                mRequest.CustomerInfo.Line2 = txtCustomerAddress2.Text;
                mRequest.CustomerInfo.City = txtCustomerCity.Text;
                // The county text box feeds the State field of CustomerInfo.
                mRequest.CustomerInfo.State = txtCustomerCounty.Text;
                mRequest.CustomerInfo.Country = txtCustomerCountry.Text;
                mRequest.CustomerInfo.PostCode = txtCustomerPostcode.Text;

                lblCustomerPhone.Text = txtCustomerPhone.Text;
                lblCustomerEmail.Text = txtCustomerEmail.Text;
                lblCustomerAddress1.Text = txtCustomerAddress1.Text;
                lblCustomerAddress2.Text = txtCustomerAddress2.Text;
                lblCustomerCity.Text = txtCustomerCity.Text;
                lblCustomerCounty.Text = txtCustomerCounty.Text;
                lblCustomerCountry.Text = txtCustomerCountry.Text;
                lblCustomerPostcode.Text = txtCustomerPostcode.Text;
                #endregion

                break;

            case 2:
                #region[---- Vehicle ----]
                // All five vehicle fields are required and are checked in order. Each one is
                // stored before the next is checked, so a missing colour still leaves the
                // registration, make, model and VIN in mRequest.
                if (string.IsNullOrEmpty(txtReg.Text))
                {
                    MessageBox.Show("", "Please enter vehicle registration"); return false;
                }
                mRequest.VehicleReg = txtReg.Text;
                lblReg.Text = mRequest.VehicleReg;

                if (string.IsNullOrEmpty(txtMake.Text))
                {
                    MessageBox.Show("", "Please enter vehicle make"); return false;
                }
                mRequest.VehicleMake = txtMake.Text;
                lblMake.Text = mRequest.VehicleMake;

                if (string.IsNullOrEmpty(txtModel.Text))
                {
                    MessageBox.Show("", "Please enter vehicle model"); return false;
                }
                mRequest.VehicleModel = txtModel.Text;
                lblModel.Text = mRequest.VehicleModel;

                if (string.IsNullOrEmpty(txtVIN.Text))
                {
                    MessageBox.Show("", "Please enter vehicle VIN"); return false;
                }
                mRequest.VehicleVIN = txtVIN.Text;
                lblVIN.Text = mRequest.VehicleVIN;

                if (string.IsNullOrEmpty(txtColor.Text))
                {
                    MessageBox.Show("", "Please enter vehicle colour"); return false;
                }
                mRequest.VehicleColor = txtColor.Text;
                lblColor.Text = mRequest.VehicleColor;
                #endregion

                break;

            case 6:
                #region[---- Emergency Contact 1 ----]
                if (string.IsNullOrEmpty(txtContact1Name.Text))
                {
                    MessageBox.Show("", "Please enter primary contact name"); return false;
                }

                mRequest.Contact1Name = txtContact1Name.Text;
                lblContact1Name.Text = mRequest.Contact1Name;

                // At least one of the two numbers is required. Each number that is given must be
                // at least 10 characters long; only the length is checked, not the characters.
                if (string.IsNullOrEmpty(txtContact1Phone1.Text) && string.IsNullOrEmpty(txtContact1Phone2.Text))
                {
                    MessageBox.Show("", "Please enter primary contact phone number"); return false;
                }

                if (!string.IsNullOrEmpty(txtContact1Phone1.Text))
                    if (txtContact1Phone1.Text.Length < 10)
                    {
                        MessageBox.Show("", "Please enter a valid phone number for primary contact landline"); return false;
                    }

                // Phone1 is stored here, before the mobile and email checks, but Phone2 is stored
                // only after the email passes.
                mRequest.Contact1Phone1 = txtContact1Phone1.Text;
                lblContact1Phone1.Text = mRequest.Contact1Phone1;


                if (!string.IsNullOrEmpty(txtContact1Phone2.Text))
                    if (txtContact1Phone2.Text.Length < 10)
                    {
                        MessageBox.Show("", "Please enter a valid phone number for primary contact mobile"); return false;
                    }


                if (string.IsNullOrEmpty(txtContact1Email.Text))
                {
                    MessageBox.Show("", "Please enter primary contact email"); return false;
                }

                // The email check only requires an "@" anywhere in the text.
                if (txtContact1Email.Text.IndexOf("@") == -1)
                {
                    MessageBox.Show("", "Please enter a valid email address for primary contact"); return false;
                }

                mRequest.Contact1Email = txtContact1Email.Text;
                lblContact1Email.Text = mRequest.Contact1Email;

                mRequest.Contact1Phone2 = txtContact1Phone2.Text;
                lblContact1Phone2.Text = mRequest.Contact1Phone2;
                #endregion

                break;

            case 7:
                #region[---- Emergency Contact 2 ----]
                // Secondary contact fields are all optional: each one is checked only when it is
                // filled in, using the same 10-character and "@" rules as the primary contact.
                if (!string.IsNullOrEmpty(txtContact2Phone1.Text))
                    if (txtContact2Phone1.Text.Length < 10)
                    {
                        MessageBox.Show("", "Please enter a valid phone number for secondary contact landline"); return false;
                    }

                if (!string.IsNullOrEmpty(txtContact2Phone2.Text))
                    if (txtContact2Phone2.Text.Length < 10)
                    {
                        MessageBox.Show("", "Please enter a valid phone number for secondary contact mobile"); return false;
                    }

                if (!string.IsNullOrEmpty(txtContact2Email.Text))
                    if (txtContact2Email.Text.IndexOf("@") == -1)
                    {
                        MessageBox.Show("", "Please enter a valid email address for secondary contact"); return false;
                    }

                // The name has no check and is stored even when empty, even if phones or email are
                // given.
                mRequest.Contact2Name = txtContact2Name.Text;

                mRequest.Contact2Phone1 = txtContact2Phone1.Text;
                mRequest.Contact2Phone2 = txtContact2Phone2.Text;
                mRequest.Contact2Email = txtContact2Email.Text;

                lblContact2Name.Text = mRequest.Contact2Name;

                lblContact2Phone1.Text = mRequest.Contact2Phone1;
                lblContact2Phone2.Text = mRequest.Contact2Phone2;
                lblContact2Email.Text = mRequest.Contact2Email;
                #endregion

                break;

            case 8:
                #region[---- Emergency Contact 3 ----]

                // The tertiary contact follows the same optional rules as the secondary.
                if (!string.IsNullOrEmpty(txtContact3Phone1.Text))
                    if (txtContact3Phone1.Text.Length < 10)
                    {
                        MessageBox.Show("", "Please enter a valid phone number for tertiary contact landline"); return false;
                    }

                if (!string.IsNullOrEmpty(txtContact3Phone2.Text))
                    if (txtContact3Phone2.Text.Length < 10)
                    {
                        MessageBox.Show("", "Please enter a valid phone number for tertiary contact mobile"); return false;
                    }


                if (!string.IsNullOrEmpty(txtContact3Email.Text))
                    if (txtContact3Email.Text.IndexOf("@") == -1)
                    {
                        MessageBox.Show("", "Please enter a valid email address for tertiary contact"); return false;
                    }

                mRequest.Contact3Name = txtContact3Name.Text;

                mRequest.Contact3Phone1 = txtContact3Phone1.Text;
                mRequest.Contact3Phone2 = txtContact3Phone2.Text;
                mRequest.Contact3Email = txtContact3Email.Text;

                lblContact3Name.Text = mRequest.Contact3Name;

                lblContact3Phone1.Text = mRequest.Contact3Phone1;
                lblContact3Phone2.Text = mRequest.Contact3Phone2;
                lblContact3Email.Text = mRequest.Contact3Email;
                #endregion

                break;

        }

        return true;
    }

    private void ContentPage_Disappearing(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Fetches the asset's certificate reference and then its bytes, and opens the certificate page
    /// modally. An empty reference does nothing. Null bytes show a message, and the return still
    /// passes through finally, so the spinner stops. Exceptions are dropped without a message.
    /// </summary>
    private async void Certificate_Clicked(object sender, EventArgs e)
    {
        if (actLoading.IsRunning == true)
            return;

        try
        {
            // Always true here, since the check above has already returned on a running spinner.
            if (actLoading.IsRunning == false)
            {
                actLoading.IsRunning = true;

                string lCertificate = await App.Instance.Api.SvrApi.GetSVRCertificate(mRequest.AssetID);

                if (!string.IsNullOrEmpty(lCertificate))
                {
                    byte[] lBytes = await App.Instance.Api.SvrApi.GetCertificate(lCertificate);
                    if (lBytes == null)
                    {
                        MessageBox.Show("", "Unable to retrieve SVR Certificate at the moment");
                        return;
                    }

                    // The page gets the raw bytes, not the reference string fetched above.
                    SVRCertificatePage lCertificatePage = new SVRCertificatePage(mRequest.AssetID, lBytes);
                    await Application.Current.MainPage.Navigation.PushModalAsync(lCertificatePage);
                }

            }
        }
        catch (Exception) { return; }
        finally { actLoading.IsRunning = false; }
    }

    private async void AlarmDelay_Clicked(object sender, EventArgs e)
    {
        // A tap while another call runs returns here, before the finally that stops the spinner.
        if (actLoading.IsRunning == true)
            return;

        try
        {
            if (actLoading.IsRunning == false)
            {
                actLoading.IsRunning = true;

                // The alarm delay settings are loaded before the page is built, so a failed fetch
                // (no record) or an exception means the page never opens.
                SVRSuspend lDelay = await App.Instance.Api.SvrApi.GetSVRAlarmDelay(mRequest.AssetID);
                if (lDelay == null)
                {
                    MessageBox.Show("", "Unable to get alarm delay settings at the moment");
                    return;
                }
                SVRAlarmDelayPage lAlarmDelayPage = new SVRAlarmDelayPage(lDelay);
                    
                // The page is pushed on the application's main page navigation, not this page's
                // own stack.
                await Application.Current.MainPage.Navigation.PushModalAsync(lAlarmDelayPage);

            }
        }
        catch (Exception) { MessageBox.Show("", "Unable to get alarm delay settings at the moment"); }
        finally { actLoading.IsRunning = false; }
    }

    /// <summary>
    /// Does nothing when there is no request loaded.
    /// </summary>
    private async void Alarm_Clicked(object sender, EventArgs e)
    {
        if (mRequest != null)
            await DisplayAlarm(mRequest.AssetID);
    }

    /// <summary>
    /// Fills the contact picker overlay with the three emergency contacts. A "Landline: " or
    /// "Mobile: " prefix is added only when the number exists, so an empty number gives an empty,
    /// hidden label. For example, Phone1 "0123456789" with no Phone2 shows "Landline: 0123456789"
    /// and hides the mobile line.
    /// </summary>
    private async void CreateAlarm_Clicked(object sender, EventArgs e)
    {
        lblActivateName1.Text = mRequest.Contact1Name;
        lblActivatePhone11.Text = (string.IsNullOrEmpty(mRequest.Contact1Phone1) ? "" : "Landline: ") + mRequest.Contact1Phone1;
        lblActivatePhone12.Text = (string.IsNullOrEmpty(mRequest.Contact1Phone2) ? "" : "Mobile: ") + mRequest.Contact1Phone2;
        lblActivateEmail1.Text = mRequest.Contact1Email;
        lblActivatePhone11.IsVisible = !string.IsNullOrEmpty(lblActivatePhone11.Text);
        lblActivatePhone12.IsVisible = !string.IsNullOrEmpty(lblActivatePhone12.Text);
        lblActivateEmail1.IsVisible = !string.IsNullOrEmpty(lblActivateEmail1.Text);
        // A contact block is hidden when it has no phone or email, even if a name was entered.
        ActivateContact1.IsVisible = !string.IsNullOrEmpty(lblActivatePhone11.Text) || !string.IsNullOrEmpty(lblActivatePhone12.Text) || !string.IsNullOrEmpty(lblActivateEmail1.Text);

        lblActivateName2.Text = mRequest.Contact2Name;
        lblActivatePhone21.Text = (string.IsNullOrEmpty(mRequest.Contact2Phone1) ? "" : "Landline: ") + mRequest.Contact2Phone1;
        lblActivatePhone22.Text = (string.IsNullOrEmpty(mRequest.Contact2Phone2) ? "" : "Mobile: ") + mRequest.Contact2Phone2;
        lblActivateEmail2.Text = mRequest.Contact2Email;
        lblActivatePhone21.IsVisible = !string.IsNullOrEmpty(lblActivatePhone21.Text);
        lblActivatePhone22.IsVisible = !string.IsNullOrEmpty(lblActivatePhone22.Text);
        lblActivateEmail2.IsVisible = !string.IsNullOrEmpty(lblActivateEmail2.Text);
        ActivateContact2.IsVisible = !string.IsNullOrEmpty(lblActivatePhone21.Text) || !string.IsNullOrEmpty(lblActivatePhone22.Text) || !string.IsNullOrEmpty(lblActivateEmail2.Text);

        lblActivateName3.Text = mRequest.Contact3Name;
        lblActivatePhone31.Text = (string.IsNullOrEmpty(mRequest.Contact3Phone1) ? "" : "Landline: ") + mRequest.Contact3Phone1;
        lblActivatePhone32.Text = (string.IsNullOrEmpty(mRequest.Contact3Phone2) ? "" : "Mobile: ") + mRequest.Contact3Phone2;
        lblActivateEmail3.Text = mRequest.Contact3Email;
        lblActivatePhone31.IsVisible = !string.IsNullOrEmpty(lblActivatePhone31.Text);
        lblActivatePhone32.IsVisible = !string.IsNullOrEmpty(lblActivatePhone32.Text);
        lblActivateEmail3.IsVisible = !string.IsNullOrEmpty(lblActivateEmail3.Text);
        ActivateContact3.IsVisible = !string.IsNullOrEmpty(lblActivatePhone31.Text) || !string.IsNullOrEmpty(lblActivatePhone32.Text) || !string.IsNullOrEmpty(lblActivateEmail3.Text);

        // The overlay is only shown here; tapping one of the contacts or cancelling hides it.
        frmActivate.IsVisible = true;
    }

    /// <summary>
    /// The contact numbers 1 to 3 passed to ActivateAlarm are sent to the server unchanged.
    /// </summary>
    private void Alarm1_Tapped(object sender, EventArgs e)
    {
        ActivateAlarm(1);
    }

    private void Alarm2_Tapped(object sender, EventArgs e)
    {
        ActivateAlarm(2);
    }

    private void Alarm3_Tapped(object sender, EventArgs e)
    {
        ActivateAlarm(3);
    }

    /// <summary>
    /// Raises an SVR alert for one emergency contact after a confirmation prompt. On success it
    /// reloads the page from the refreshed device list. A server refusal or an exception shows the
    /// same failure message, and declining the prompt does nothing further.
    /// </summary>
    private async void ActivateAlarm(int Contact)
    {
        // A tap while another call runs returns here, before the finally that stops the spinner.
        if (actLoading.IsRunning == true)
            return;

        try
        {
            if (actLoading.IsRunning == false)
            {
                actLoading.IsRunning = true;

                List<SVRViableDevices> lViableDevices;
                string lContactName;

                // The overlay is hidden before the prompt, so it is gone whether the user confirms
                // or declines.
                frmActivate.IsVisible = false;
                switch (Contact)
                {
                    case 2:
                        lContactName = mRequest.Contact2Name;
                        break;

                    case 3:
                        lContactName = mRequest.Contact3Name;
                        break;

                    // Any number other than 2 or 3 names contact 1 in the prompt, but the original
                    // number is still the one passed to CreateSVRAlert.
                    default:
                        lContactName = mRequest.Contact1Name;
                        break;
                }

                if (await MessageBox.YesNoPrompt("Activate Alarm", "Are you sure you want to activate SVR alarm? " + lContactName + " will be notified") == true)
                {
                    if (await App.Instance.Api.SvrApi.CreateSVRAlert(mRequest.AssetID, Contact) == true)
                    {
                        // The device list is requested with an empty request object, not one
                        // filled from mRequest.
                        lViableDevices = await App.Instance.Api.SvrApi.GetSVRViableDevices(new SVRRequestObj());

                        if (lViableDevices != null)
                        {
                            // The device list is fetched again so that the page reloads with the
                            // alarm state the server now reports. If the current device is no
                            // longer in that list, mActiveDevice is kept as it was.
                            mActiveDevice = lViableDevices.Find(x => x.AssetID == mActiveDevice.AssetID) ?? mActiveDevice;
                            if (mActiveDevice != null)
                                LoadRequest(mActiveDevice);
                        }
                    }
                    else
                        MessageBox.Show("Unable to Activate", "Unable to activate alarm on this device");

                }
            }
        }
        catch (Exception) { MessageBox.Show("Unable to Activate", "Unable to activate alarm on this device"); }
        finally { actLoading.IsRunning = false; }
    }

    /// <summary>
    /// Only hides the overlay; nothing is sent to the server.
    /// </summary>
    private void CancelAlarm_Clicked(object sender, EventArgs e)
    {
        frmActivate.IsVisible = false;
    }
}
