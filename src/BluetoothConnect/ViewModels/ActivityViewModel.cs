using CommunityToolkit.Mvvm.ComponentModel;

namespace TeltaBex.BluetoothConnect.ViewModels;

/// <summary>
/// What the busy panel shows: what is running, and how long is left.
/// </summary>
public partial class ActivityViewModel : ObservableObject
{
    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private string status;
}
