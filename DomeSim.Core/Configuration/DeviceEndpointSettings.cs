namespace DomeSim.Core.Configuration;

/// <summary>Where one device (or N.I.N.A.) is reached.</summary>
public sealed class DeviceEndpointSettings : ObservableObject
{
    private string _host = "localhost";
    private int _port = 11111;
    private int _deviceNumber;
    private string _displayName = string.Empty;
    private bool _autoConnect;

    public string Host { get => _host; set => Set(ref _host, value); }
    public int Port { get => _port; set => Set(ref _port, value); }

    /// <summary>Alpaca device number on that server.</summary>
    public int DeviceNumber { get => _deviceNumber; set => Set(ref _deviceNumber, value); }

    /// <summary>What the device called itself when last connected.</summary>
    public string DisplayName { get => _displayName; set => Set(ref _displayName, value); }

    /// <summary>Connect when the window opens.</summary>
    public bool AutoConnect { get => _autoConnect; set => Set(ref _autoConnect, value); }

    /// <summary>Host, port and device number as shown to the user.</summary>
    public string Address => $"{Host}:{Port} #{DeviceNumber}";

    /// <summary>Whether this endpoint names that device; the host compares without case.</summary>
    public bool Matches(string host, int port, int deviceNumber) =>
        string.Equals(Host, host, StringComparison.OrdinalIgnoreCase) && Port == port && DeviceNumber == deviceNumber;
}
