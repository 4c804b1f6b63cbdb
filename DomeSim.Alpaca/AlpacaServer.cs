using System.Net;

namespace DomeSim.Alpaca;

/// <summary>One device an Alpaca server reports as configured.</summary>
public sealed record AlpacaDeviceInfo(string DeviceName, string DeviceType, int DeviceNumber, string UniqueID);

/// <summary>An Alpaca server that answered discovery, with its devices.</summary>
public sealed record AlpacaServer(IPAddress Address, int Port, IReadOnlyList<AlpacaDeviceInfo> Devices);
