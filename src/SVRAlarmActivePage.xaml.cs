/*
 * Shows one active alarm for an asset in a modal page, lets the user edit its crime reference and
 * authority name, and raises AlarmClosed before removing itself from the modal stack. The hardware
 * back button, Back and a successful Clear pass true to AlarmClosed, while Close passes false.
 * Clear and Update send the stored asset id to SvrApi, and a successful Update refetches the alert
 * and fills the page again through LoadPage.
 */
using Commissioning.Models;

namespace TeltaBex;

public partial class SVRAlarmActivePage : ContentPage
{
    AlertPlatformGetAlertResponse mAlert;
    /// <summary>
    /// Asset id set by LoadPage and used by Clear_Clicked and Update_Clicked for every API call.
    /// </summary>
    int mAsset;
    public event SuccessEventHandler AlarmClosed;
	public SVRAlarmActivePage(int Asset, AlertPlatformGetAlertResponse Alert)
	{
		InitializeComponent();
		LoadPage(Asset, Alert);
	}

	private async void LoadPage(int Asset, AlertPlatformGetAlertResponse Alert)
	{
		try
		{
            // Stored before any field reads, so the asset id is kept even if a missing control
            // room object throws below.
            mAsset = Asset;

            lblTime.Text = Alert.AlertTime;
            lblReason.Text = Alert.reason;
            lblHandler.Text = Alert.controlRoomInfo.PublicName;
            lblNumber.Text = Alert.controlRoomInfo.PublicPhone;
            lblRef.Text = Alert.reference;
            lblEmail.Text = Alert.controlRoomInfo.PublicEmail;
            txtCrimeRef.Text = Alert.CRNAuthorityReference;
            txtAuthority.Text = Alert.CRNAuthorityName;
        }
		catch (Exception ex)
		{
			App.Instance.Api.ErrorHandler(ex.ToString() + " occurred while attempting to load forgot password page", LogItemTypeEnum.General);
		}
		finally
		{
			// Runs in finally so the loading spinner stops whether or not filling the fields
			// threw.
			actLoading.IsRunning = false;
		}
	}

    protected override bool OnBackButtonPressed()
    {
        if (AlarmClosed != null)
        {
            AlarmClosed(true);
        }
        // Returning true marks the back press as handled, so this pop is the only navigation that
        // happens.
        Application.Current.MainPage.Navigation.PopModalAsync();
        return true;
    }
    private void Close_Clicked(object sender, EventArgs e)
    {
        if (AlarmClosed != null)
        {
            AlarmClosed(false);
        }
        Application.Current.MainPage.Navigation.PopModalAsync();
    }

    private async void Back_Clicked(object sender, EventArgs e)
    {
        if (AlarmClosed != null)
        {
            AlarmClosed(true);
        }
        await Application.Current.MainPage.Navigation.PopModalAsync();
    }
    private async void Clear_Clicked(object sender, EventArgs e)
    {
        await App.Instance.Api.RequestLocationPermissionAsync();
        // A denied permission only shows a warning; the confirmation prompt and clear request
        // still follow.
        if (!App.Instance.Api.mLocationAllowed)
        {
            await MessageBox.Show("Location Permissions Denied", "Please ensure access to location permission is enabled");
        }
        if (await MessageBox.YesNoPrompt("Clear Alarm", "This will clear the active alarm. Are you sure?"))
        {
            if (await App.Instance.Api.SvrApi.ClearSVRAlert(mAsset, false))
            {
                await MessageBox.Show("Alarm Cleared", "The active alarm was successfully cleared");
                if (AlarmClosed != null)
                {
                    AlarmClosed(true);
                }
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }
            else
            {
                await MessageBox.Show("Unable to Clear Alarm", "Unable to clear alarm, ensure location services are enabled and you are within 150m of the vehicle. For further assistance please call.");
            }
        }   
    }
    private async void Update_Clicked(object sender, EventArgs e)
    {
        if (await App.Instance.Api.SvrApi.UpdateSVRAlert(mAsset,txtCrimeRef.Text, txtAuthority.Text))
        {
            MessageBox.Show("Alarm Updated", "The active alarm was successfully updated");
            var updated = await App.Instance.Api.SvrApi.GetSVRAlert(mAsset);
            // Reloads labels and text boxes from the refetched alert so the page shows the
            // server's stored values.
            LoadPage(mAsset, updated);
        }
        else
        {
            MessageBox.Show("Unable to Set Authority Information", "Unable to Set Authority Information, please call this through to the Control Room");
        }
    }
}
