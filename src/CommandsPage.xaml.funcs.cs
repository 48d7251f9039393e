using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Platform;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TeltaBex.ApiCallers;
using TeltaBex.Objects;
using TeltaBex.TrackPlayback;

namespace TeltaBex;

public partial class FleetCommandsPage
{
    /// <summary>
    /// Refresh Command Responses
    /// </summary>
    /// <returns></returns>
    private async Task RefreshCommandResponses()
    {
        // The refresh only runs while auto-refresh is off.
        if (autoRefresh == false)
        {
            try
            {
                string CustomerID = "";

                // The customer_id preference is preferred; suprema_customer_id is the fallback. If
                // neither is positive, the id stays empty.
                if (Preferences.Get("customer_id", 0) > 0)
                    CustomerID = "" + Preferences.Get("customer_id", 0);
                else if (Preferences.Get("suprema_customer_id", 0) > 0)
                    CustomerID = "" + Preferences.Get("suprema_customer_id", 0);

                var newFleetDevices = await FleetDeviceAPIs.GetFleetDevices(CustomerID);

                // An empty result keeps the previous device list rather than clearing it.
                if (newFleetDevices.Count > 0)
                    fleetDevices = newFleetDevices;

                if (!string.IsNullOrEmpty(deviceName))
                {
                    var matchingDevices = fleetDevices.Where(d => d.name == deviceName).ToList();
                    
                    if (matchingDevices.Any())
                    {
                        // payloads is rebuilt here from the current matches, and
                        // btnResponse_Clicked later reads this same list.
                        payloads.Clear();

                        // Get responses for all matching devices
                        foreach (var device in matchingDevices)
                        {
                            ObservableCollection<Payload> newPayloads = await FleetDeviceAPIs.GetCommandResponses(device.id);
                            if (newPayloads.Count > 0)
                                payloads.AddRange(newPayloads);
                        }

                        if (payloads.Count > 0)
                            responses = payloads.PayloadsToResponse(fleetDevices);
                        else
                            responses = [];

                        // The count shown is of groups that hold at least one item, not of all
                        // groups.
                        lblResponses.Text = "Responses (" + responses.Count(x => x.Any()) + ")";

                        if (responses.Count > 0)
                        {
                            lvwResponses.ItemsSource = null;
                            ResponseBody.IsVisible = true;
                            lvwResponses.IsVisible = true;
                            lvwResponses.ItemsSource = responses;
                        }
                        else
                        {
                            lvwResponses.ItemsSource = null;
                            ResponseBody.IsVisible = true;
                            lvwResponses.IsVisible = false;
                        }
                    }
                    else
                    {
                        lblResponses.Text = "Responses (0)";
                        lvwResponses.IsVisible = false;
                        lvwResponses.ItemsSource = null;
                    }
                }

                actResponses.IsVisible = false;
                actResponses.IsRunning = false;
            }
            catch (Exception ex)
            {
                // After a failed refresh the device name is cleared, so Device Response reports
                // that no device has been selected.
                deviceName = "";
                await DisplayAlert("Error", ex.Message + " Please report this to the support team.", "OK");
            }
        }
    }
    

    /// <summary>
    /// Download Commands
    /// </summary>
    /// <returns></returns>
    private async Task DownloadCommands()
    {
        var commands = await CommandsService.DownloadCommands();
        // Code "02" entries are stored as responses; every other code is stored as a command. Both
        // sets are saved sorted by name.
        var filteredCommandsByCode = (from row in commands where row.code != "02" select row).ToList();
        var sortedCommandsByName = from row in filteredCommandsByCode orderby row.name select row;

        // The stored count covers both sets. An empty download stores "0", so the next appearance
        // downloads again.
        Preferences.Set("downloaded_commands", "" + commands.Count);

        foreach (var item in sortedCommandsByName)
        {
            await _service.SaveItemCommands(item);
        }
            
        var filteredResponsesByCode =  (from row in commands where row.code == "02" select row).ToList();
        var sortedResponsesByName = from row in filteredResponsesByCode orderby row.name select row;


        foreach (var item in sortedResponsesByName)
        {
            await _service.SaveItemResponses(item);
        }
            
        // BindCommands touches UI controls, so it must run on the main thread after the background
        // download.
        MainThread.BeginInvokeOnMainThread(BindCommands);
    }

    /// <summary>
    /// Bind Commands
    /// </summary>
    private void BindCommands()
    {
        // Both lists are cleared first so that rebinding does not duplicate entries.
        allCommands.Clear();
        allResponses.Clear();

        //Get the list of commands and add them to a List
        foreach (var item in _service.GetCommands())
        {
            allCommands.Add(item);
        }

        //Get the list of responses and add them to a List
        foreach (var item in _service.GetResponses())
        {
            allResponses.Add(item);
        }
            
        //Put the List items into an observable collection and show on screen
        commands = allCommands.CommandsToGrouping();
        // ItemsSource is set to null first to force the list to fully rebind.
        lvwCommands.ItemsSource = null;
        lvwCommands.ItemsSource = commands;
            
        //Put the List items into an observable collection
        responses = allResponses.ResponsesToGrouping();
    }
}
