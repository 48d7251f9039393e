/*
 * Event handlers for the service request page. The handlers fetch an asset's alarm and show it on
 * a modal page, then reload the request summary when that page reports it has closed. Others
 * recompute layout widths on resize and move focus through the customer and vehicle entry fields.
 * The loading spinner's running state doubles as the guard that keeps alarm fetches from
 * overlapping.
 */
using System;
using System.Threading.Tasks;
using Commissioning.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui;
using System.Threading.Tasks.Sources;
using Microsoft.Maui.Layouts;


namespace TeltaBex
{
    public partial class SVRRequestPage : ContentPage
    {
        /// <summary>
        /// Fetches the alert for the asset and opens SVRAlarmActivePage with it. A null response or
        /// any thrown exception shows the same message, and no page is pushed.
        /// </summary>
        private async Task DisplayAlarm(int Asset)
        {
            // A call made while another runs returns here, before the finally that stops the spinner.
            if (actLoading.IsRunning)
                return;

            try
            {
                if (!actLoading.IsRunning)
                {
                    actLoading.IsRunning = true;

                    AlertPlatformGetAlertResponse AlarmDetails = await App.Instance.Api.SvrApi.GetSVRAlert(Asset);

                    if (AlarmDetails == null)
                    {
                        MessageBox.Show("", "Unable to get alarm details at the moment");

                        return;
                    }
                    SVRAlarmActivePage LPage = new SVRAlarmActivePage(Asset, AlarmDetails);

                    // The handler is attached before the push, so the close event from the modal
                    // page reaches LPage_AlarmClosed.
                    LPage.AlarmClosed += LPage_AlarmClosed;

                    await Application.Current.MainPage.Navigation.PushModalAsync(LPage);
                }
            }
            catch (Exception)
            {
                // This catch covers failures in both the fetch and the modal navigation.
                MessageBox.Show("", "Unable to get alarm details at the moment");
            }
            finally
            {
                // Runs on every path in the try, including the return on a null response and a
                // failed fetch, so the spinner never stays on.
                actLoading.IsRunning = false;
            }
        }

        private async void LPage_AlarmClosed(bool Success)
        {
            // Cleared or not, the summary is reloaded with the device's status from the server,
            // which decides the alarm buttons shown.
            List<SVRViableDevices> lViableDevices = await App.Instance.Api.SvrApi.GetSVRViableDevices(new SVRRequestObj());
            // If the list is null or has no entry with the same AssetID, the previous
            // mActiveDevice is kept.
            mActiveDevice = lViableDevices?.Find(x => x.AssetID == mActiveDevice.AssetID) ?? mActiveDevice;

            LoadRequest(mActiveDevice);
        }

        private async void ContentPage_SizeChanged(object sender, EventArgs e)
        {
            // The width minus a 50-unit margin is split into ten steps; for example, a width of
            // 450 gives mWidth 400 and mStep 40.
            mWidth = this.Width - 50;
            mStep = mWidth / 10;
            StepProgress();
        }

        private async void StepProgress()
        {
        }

        private async void Customer_Completed(object sender, EventArgs e)
        {
            if (sender == txtCustomerName)
            {
                txtCustomerPhone.Focus();
            }
            else if (sender == txtCustomerPhone)
            {
                txtCustomerEmail.Focus();
            }
            else if (sender == txtCustomerEmail)
            {
                txtCustomerAddress1.Focus();
            }
            else if (sender == txtCustomerAddress1)
            {
                txtCustomerAddress2.Focus();
            }
            else if (sender == txtCustomerAddress2)
            {
                txtCustomerCity.Focus();
            }
            else if (sender == txtCustomerCity)
            {
                txtCustomerCounty.Focus();
            }
            else if (sender == txtCustomerCounty)
            {
                txtCustomerCountry.Focus();
            }
            else if (sender == txtCustomerCountry)
            {
                txtCustomerPostcode.Focus();
            }
            else if (sender == txtCustomerPostcode)
            {
                Next();
            }
        }

        /// <summary>
        /// Focus moves in this order: registration, make, model, VIN, colour. Completing the colour
        /// field calls Next.
        /// </summary>
        private async void Vehicle_Completed(object sender, EventArgs e)
        {
            if (sender == txtReg)
            {
                txtMake.Focus();
            }
            else if (sender == txtMake)
            {
                txtModel.Focus();
            }
            else if (sender == txtModel)
            {
                txtVIN.Focus();
            }
            else if (sender == txtVIN)
            {
                txtColor.Focus();
            }
            else if (sender == txtColor)
            {
                Next();
            }
        }

        private void TestOverride_Tapped(object sender, EventArgs e)
        {
            // Once set, the flag stays true, because nothing in these handlers clears it.
            mTestOverride = true;
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {

        }
    }
}
