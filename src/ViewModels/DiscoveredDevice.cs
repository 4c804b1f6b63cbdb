using DomeSim.Alpaca;
using DomeSim.Core.Configuration;

namespace DomeSim.App.ViewModels;

/// <summary>One Alpaca device found on the network, paired with the server that reported it.</summary>
public sealed record DiscoveredDevice(AlpacaServer Server, AlpacaDeviceInfo Info) : IDeviceListEntry
{
    /// <summary>Text shown for this device in lists.</summary>
    public string Display => $"{Info.DeviceName} #{Info.DeviceNumber} - {Server.Address}:{Server.Port}";

    /// <summary>Always true; a discovered device can be selected.</summary>
    public bool IsSelectable => true;

    /// <summary>Whether the saved endpoint refers to this device.</summary>
    public bool Matches(DeviceEndpointSettings endpoint) =>
        endpoint.Matches(Server.Address.ToString(), Server.Port, Info.DeviceNumber);

    /// <summary>The display text of the device.</summary>
    public override string ToString() => Display;
}
