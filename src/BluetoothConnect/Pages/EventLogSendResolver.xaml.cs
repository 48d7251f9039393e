using TeltaBex.BluetoothConnect.Models;

namespace TeltaBex.BluetoothConnect.Pages;

/// <summary>
/// Shown when a Bluetooth session's log failed to upload: send it again, or close.
/// </summary>
public partial class EventLogSendResolver : ContentPage
{
    private readonly BtEventLog mEventLog;

    public EventLogSendResolver(BtEventLog EventLog)
    {
        InitializeComponent();
        mEventLog = EventLog;
    }

    private async void Retry_Clicked(object sender, EventArgs e)
    {
        if (await App.Instance.Api.SendEventLog(mEventLog))
        {
            await Navigation.PopModalAsync();
        }
    }

    private async void Close_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }
}
