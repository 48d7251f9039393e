using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using TeltaBex.Controls;
using MapLocation = Microsoft.Maui.Devices.Sensors.Location;

namespace TeltaBex.vm;

/// <summary>
/// Every device of the account on one map, each a pin whose info window gives its name and address.
/// </summary>
public class FleetViewModel
{
    public ObservableCollection<CMDevice> Fleets { get; } = new ObservableCollection<CMDevice>();

    public void LoadFleets()
    {
        Fleets.Clear();
        foreach (var lDevice in App.Instance.Api.Devices ?? new ObservableCollection<CMDevice>())
        {
            Fleets.Add(lDevice);
        }
    }

    public Task LoadModuleLocation(CustomMapControl Map)
    {
        Map.Pins.Clear();
        foreach (var lDevice in Fleets)
        {
            Map.Pins.Add(new Pin() { Label = lDevice.Name, Address = lDevice.Address, Location = new MapLocation(lDevice.Lat, lDevice.Lon) });
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves the map so that every device of the account is in view, whether or not the fleet is
    /// loaded yet.
    /// </summary>
    public Task CenterMap(CustomMapControl Map)
    {
        var lDevices = App.Instance.Api.Devices;
        if (lDevices != null && lDevices.Count > 0)
        {
            var lCentre = new MapLocation(lDevices.Average(x => x.Lat), lDevices.Average(x => x.Lon));
            double lRadius = lDevices.Max(x => CMMap.GetDistance(lCentre.Latitude, lCentre.Longitude, x.Lat, x.Lon)) * 1.2;
            Map.MoveToRegion(MapSpan.FromCenterAndRadius(lCentre, Distance.FromKilometers(Math.Max(lRadius, 1))));
        }
        return Task.CompletedTask;
    }
}
