using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Platform;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using TeltaBex.ApiCallers;
using TeltaBex.Objects;
using TeltaBex.TrackPlayback;

namespace TeltaBex;

public partial class FleetCommandsPage
{
#pragma warning disable IDE1006
#pragma warning disable IDE0060
    
    readonly FleetManagerService _service;
    /// <summary>
    /// deviceName and payload are static, so they are shared across every instance of the page and
    /// survive leaving it.
    /// </summary>
    private static string deviceName;

    private ObservableCollection<GroupedCommands> commands;
    private ObservableCollection<GroupedResponses> responses;
    private static ObservableCollection<GroupedAvl> avl;

    private static string payload;

    private readonly List<Command> allCommands = [];
    private readonly List<Response> allResponses = [];

    private readonly List<Payload> payloads = [];

    /// <summary>
    /// When true, RefreshCommandResponses skips all work.
    /// </summary>
    private bool autoRefresh;
    
    private ObservableCollection<CoreDevice> fleetDevices;
}
