using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using TeltaBex.ApiCallers;
using TeltaBex.Objects;
using TeltaBex.TrackPlayback;

namespace TeltaBex;

public partial class FleetCommandsPage
{       
#region Functions

    #region Tacho Lookup

    /// <summary>
    /// Looks up a tacho serial and shows what the service returns. Blank input is rejected before
    /// any call is made.
    /// </summary>
    private async void Tacho_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtTacho.Text))
            {
                await DisplayAlert("Error", "Please enter a tacho serial.", "OK");
                return;
            }
    
            // The serial is trimmed so leading or trailing spaces typed by the user do not reach
            // the lookup.
            var result = await TachoLookupService.LookupTachoAsync(txtTacho.Text.Trim());
    
            // A null result covers every lookup failure; no further detail is shown to the user.
            if (result == null)
            {
                await DisplayAlert("Error", "Failed to retrieve tacho information.", "OK");
                return;
            }
    
            string message = $"Company ID: {result.company_id}\n" +
                             $"Registration Number: {result.reg_no}\n" +
                             $"On Air: {(result.on_air ? "Yes" : "No")}\n" +
                             $"Print ID: {result.print_id}\n" +
                             $"Tacho ID: {result.tacho_id}";
    
            await DisplayAlert("Tacho Information", message, "OK");
        }
    #endregion
    #region ContentPage Events
    /// <summary>
    /// Commands are downloaded once and then read from local storage. The "downloaded_commands"
    /// preference holds the count from the last download, and "0" means none has happened yet.
    /// </summary>
    void ContentPage_Appearing(object? sender, EventArgs e)
    {
        if(Preferences.Get("downloaded_commands", "0") != "0")
        {
            BindCommands();
        }
        else
        {

            // The download runs off the UI thread; DownloadCommands marshals its own binding back
            // to the main thread.
            _ = Task.Run(async () =>
            {
                await DownloadCommands();
            });
            
        }
    }

    /// <summary>
    /// Clearing the flag lets RefreshCommandResponses run again on the next manual refresh, and no
    /// longer treats the page as waiting for a reply.
    /// </summary>
    void ContentPage_Disappearing(object? sender, EventArgs e)
    {
        autoRefresh = false;
    }
    #endregion
#endregion

#region Event Handlers

    #region btnSave1_Clicked

    /// <summary>
    /// Sends the selected command over the data link. It needs a selected command, a registered
    /// device, and a logged-in customer with both an id and a key.
    /// </summary>
    private async void btnSave1_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (lvwCommands.SelectedItem == null)
            {
                await DisplayAlert("Error", "Please select a command from the list.", "OK");
                return;
            }
            // All three stored values must be present; the branches below tell a missing device
            // apart from a missing login.
            if (Preferences.Get("device_id", "") != "" && Preferences.Get("customer_id", 0) > 0 &&
                Preferences.Get("customer_key", "") != "")
            {
                Loading.IsRunning = true; //Turn the loading icon on

                Command CommandDetails = (Command)lvwCommands.SelectedItem;
                string DeviceDisplay = "";
                string DeviceID = Preferences.Get("device_id", "");

                // The tacho entry text is passed along with the command code, and DeviceDisplay
                // comes back filled in by reference. An empty payload means no valid command could
                // be built.
                string Payload = Interpreter.CreateCommandPayload(txtTacho.Text, CommandDetails.code, ref DeviceDisplay);
                if (Payload.Length > 0)
                {
                    Debug.WriteLine("Device Display: " + DeviceDisplay);

                    bool Success = await DatalinkAPIs.SendCommandPayload(DeviceID, Payload);

                    if (Success == true)
                    {
                        // The payload and device name are kept in fields shared across page
                        // instances, so the response view can find this send later.
                        payload = Payload;
                        deviceName = DeviceDisplay;
    
                        actResponses.IsVisible = true;
                        actResponses.IsRunning = true;
                        lblResponses.Text = "Responses (Refreshing...)";
                        ResponseBody.IsVisible = false;
                        lvwResponses.IsVisible = false;
                        // Setting autoRefresh makes RefreshCommandResponses return without doing
                        // anything until the user switches auto-refresh off or leaves the page.
                        autoRefresh = true;
                    }
                    else
                    {
                        // The device name is kept even on failure, so Device Response can still
                        // look up that unit.
                        deviceName = DeviceDisplay;
                        await DisplayAlert("Error", "Something went wrong!", "OK");
                    }
                }
                else
                {
                    deviceName = DeviceDisplay;
                    await DisplayAlert("Error", "Something went wrong!", "OK");
                }

                Loading.IsRunning = false; //Turn the loading icon off
            }
            else if (Preferences.Get("device_id", "") == "")
            {
                await DisplayAlert("Error", "You must register a device first.", "OK");
            }
            else
            {
                await DisplayAlert("Error", "You must login first.", "OK");
            }
        }
        catch (Exception ex)
        {
            // The loading spinner is reset here because an exception can skip the reset in the try
            // block.
            Loading.IsRunning = false;
            await DisplayAlert("Error", ex.Message + " Please report this to the support team.", "OK");
        }
    }
    #endregion

    #region btnSave_Clicked

    /// <summary>
    /// Sends the selected command by SMS. The preconditions are the same as for the data-link send.
    /// </summary>
    private async void btnSave_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (lvwCommands.SelectedItem == null)
            {
                await DisplayAlert("Error", "Please select a command from the list.", "OK");
                return;
            }
            if (Preferences.Get("device_id", "") != "" && Preferences.Get("customer_id", 0) > 0 &&
                Preferences.Get("customer_key", "") != "")
            {
                Loading.IsRunning = true; //Turn the loading icon on

                Command CommandDetails = (Command)lvwCommands.SelectedItem;
                string DeviceDisplay = "";
                string DeviceID = Preferences.Get("device_id", "");

                string Payload = Interpreter.CreateCommandPayload(txtTacho.Text, CommandDetails.code, ref DeviceDisplay);

                if (Payload.Length > 0)
                {
                    Debug.WriteLine("Device Display: " + DeviceDisplay);

                    ResponseObject response = await PayloadAPIs.SendCommandPayload(DeviceID, Payload);

                    if (response.success == true)
                    {
                        payload = Payload;

                        deviceName = DeviceDisplay;

                        // Matches the exact success text returned for an SMS send. When it
                        // matches, no reply is polled for and only a confirmation is shown; any
                        // other success text starts waiting for a response.
                        if (response.message == "SMS sent successfully.")
                        {
                            actResponses.IsVisible = false;
                            lblResponses.Text = "Responses";
                            ResponseBody.IsVisible = false;
                            lvwResponses.IsVisible = false;


                            await DisplayAlert("Success", "SMS sent successfully.", "OK");
                        }
                        else
                        {
                            actResponses.IsVisible = true;
                            actResponses.IsRunning = true;
                            lblResponses.Text = "Responses (Refreshing...)";
                            ResponseBody.IsVisible = false;
                            lvwResponses.IsVisible = false;
                            autoRefresh = true;

                            // Calling the toggle handler directly syncs autoRefresh with the
                            // switch. If the switch is off, this clears the flag that was just
                            // set.
                            ChkAutoRefresh_Toggled(chkAutoRefresh, new ToggledEventArgs(chkAutoRefresh.IsToggled));
                        }
                    }
                    else
                    {
                        deviceName = DeviceDisplay;

                        Debug.WriteLine("Device Name: " + deviceName);
                        // A failed response with a non-empty message shows that message to the
                        // user; otherwise a generic error is shown.
                        if (response.message.Length > 0)
                            await DisplayAlert("Error", "Something went wrong - return value: " + response.message,
                                "OK");
                        else
                            await DisplayAlert("Error", "Something went wrong!", "OK");
                    }
                }
                else
                {
                    deviceName = DeviceDisplay;
                    await DisplayAlert("Error", "Something went wrong!", "OK");
                }

                Loading.IsRunning = false; //Turn the loading icon off
            }
            else if (Preferences.Get("device_id", "") == "")
            {
                await DisplayAlert("Error", "You must register a device first.", "OK");
            }
            else
            {
                await DisplayAlert("Error", "You must login first.", "OK");
            }
        }
        catch (Exception ex)
        {
            Loading.IsRunning = false;
            await DisplayAlert("Error", ex.Message + " Please report this to the support team.", "OK");
        }
    }
    #endregion

    #region btnSave2_Clicked

    /// <summary>
    /// Sends the selected command as a message. It follows the data-link flow but reports the
    /// server's failure message like the SMS send.
    /// </summary>
    private async void btnSave2_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (lvwCommands.SelectedItem == null)
            {
                await DisplayAlert("Error", "Please select a command from the list.", "OK");
                return;
            }
            if (Preferences.Get("device_id", "") != "" && Preferences.Get("customer_id", 0) > 0 &&
                Preferences.Get("customer_key", "") != "")
            {
                Loading.IsRunning = true; //Turn the loading icon on

                Command CommandDetails = (Command)lvwCommands.SelectedItem;
                string DeviceDisplay = "";
                string DeviceID = Preferences.Get("device_id", "");

                string Payload = Interpreter.CreateCommandPayload(txtTacho.Text, CommandDetails.code, ref DeviceDisplay);

                if (Payload.Length > 0)
                {
                    Debug.WriteLine("Device Display: " + DeviceDisplay);

                    ResponseObject response = await PayloadAPIs.SendMessageCommandPayload(DeviceID, Payload);

                    if (response.success == true)
                    {
                        payload = Payload;
                        deviceName = DeviceDisplay;

                        actResponses.IsVisible = true;
                        actResponses.IsRunning = true;
                        lblResponses.Text = "Responses (Refreshing...)";
                        ResponseBody.IsVisible = false;
                        lvwResponses.IsVisible = false;
                        autoRefresh = true;
                    }
                    else
                    {
                        deviceName = DeviceDisplay;

                        Debug.WriteLine("Device Name: " + deviceName);

                        
                        if (response.message.Length > 0)
                            await DisplayAlert("Error", "Something went wrong - return value: " + response.message,
                                "OK");
                        else
                            await DisplayAlert("Error", "Something went wrong!", "OK");
                    }
                }
                else
                {
                    deviceName = DeviceDisplay;
                    await DisplayAlert("Error", "Something went wrong!", "OK");
                }

                Loading.IsRunning = false; //Turn the loading icon off
            }
            else if (Preferences.Get("device_id", "") == "")
            {
                await DisplayAlert("Error", "You must register a device first.", "OK");
            }
            else
            {
                await DisplayAlert("Error", "You must login first.", "OK");
            }
        }
        catch (Exception ex)
        {
            Loading.IsRunning = false;
            await DisplayAlert("Error", ex.Message + " Please report this to the support team.", "OK");
        }
    }
    #endregion

    #region btnResponse_Clicked

    /// <summary>
    /// Shows the unit's latest reply as a PDF. It depends on deviceName from a send and on payloads
    /// and fleetDevices from an earlier refresh.
    /// </summary>
    private async void btnResponse_Clicked(object sender, EventArgs e)
    {
        if (deviceName != null && deviceName.Length > 0)
        {
            // Get all devices matching the selected device name
            var matchingDevices = fleetDevices.Where(d => d.name == deviceName).ToList();
            
            if (matchingDevices.Count == 0)
            {
                await DisplayAlert("Error", "No devices found matching the selected fleet device.", "OK");
                return;
            }

            // Query AVL data for all devices with this name
            var avl = new ObservableCollection<GroupedAvl>();
            
            foreach (var device in matchingDevices)
            {
                var deviceAvl = await AvlAPIs.RetrieveSingleDevice(device.id);
                if (deviceAvl.Count > 0)
                    foreach (var group in deviceAvl.DevicesToAVL())
                        avl.Add(group);
            }
            
            // Find the latest AVL record across all devices
            var latestRecord = avl.OrderByDescending(f => f.first_date_time)
                .Select(x => x.avl.OrderByDescending(y => y.date_time).First())
                .FirstOrDefault();
            
            if (latestRecord == null)
            {
                await DisplayAlert("Error", "There are no device responses present.", "OK");
                return;
            }

            // An explicit link to a payload log id wins over matching by time.
            var writtenBy = latestRecord.write_by_payload_log_server_id.TryGetValue(out int writtenBy1);

            // By default, the payload whose timestamp is closest to the latest record is used. For
            // example, records at 10:00 with payloads at 9:58 and 10:03 pick the 9:58 one.
            var response =
                payloads.OrderBy(x => Math.Abs((x.date_time - latestRecord.date_time).Ticks)).FirstOrDefault();

            if (response == null) return;

            // Only a positive id counts as a link. If that id is not found in payloads, response
            // becomes null and the method returns below.
            if (writtenBy && writtenBy1 > 0)
                response = payloads.FirstOrDefault(x => x.id == writtenBy1);

            if (response?.output_data_interpretation is null) return;

            int payloadLogId = response.id;

            var newPage = new ReportViewPage();
            // The page's BindingContext is set to the new report page before the PDF is rendered.
            BindingContext = newPage;

            newPage.pdfViewer.Source =
                new MemoryStream(
                    PayloadInterpretation
                        .RenderCsvResultsInPdfOrDisplayGeneric(payloadLogId, response.log_type_id,
                            response.output_data_interpretation,
                            out string errorMessage));
            newPage.pdfViewer.Resources.Clear();

            // The error message from rendering is checked only after the stream has been created;
            // on error the report page is not shown.
            if (errorMessage.Length > 0)
            {
                await DisplayAlert("Error", errorMessage, "OK");
                return;
            }

            if (App.Current?.MainPage == null)
                return;

            await App.Current.MainPage.Navigation.PushAsync(newPage);
        }
        else
        {
            await DisplayAlert("Error", "No device has been selected.", "OK");
        }
    }
    #endregion

    #region ChkAutoRefresh_Toggled
    /// <summary>
    /// Mirrors the switch into autoRefresh. Turning it off also hides the polling spinner.
    /// </summary>
    private void ChkAutoRefresh_Toggled(object sender, ToggledEventArgs e)
    {
        Microsoft.Maui.Controls.Switch sw = (Microsoft.Maui.Controls.Switch)sender;

        if (sw.IsToggled)
            autoRefresh = true;
        else
        {
            autoRefresh = false;
            actResponses.IsVisible = false;
            actResponses.IsRunning = false;
        }
    }
    #endregion

    #region btnRefresh_Clicked
    /// <summary>
    /// The manual refresh does nothing while autoRefresh is true, because RefreshCommandResponses
    /// checks that flag.
    /// </summary>
    private async void btnRefresh_Clicked(object sender, EventArgs e)
    {
        await RefreshCommandResponses();
    }
    #endregion
#endregion

}
