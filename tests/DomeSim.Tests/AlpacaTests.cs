using System.Net;
using System.Net.Sockets;
using DomeSim.Alpaca;
using DomeSim.Stubs.AlpacaDevices;

namespace DomeSim.Tests;

public class AlpacaTests
{
    /// <summary>
    /// Binding port 0 lets the system choose a port. Stopping the listener releases it again so a
    /// server can bind it, but the port is only known to be free at the moment it is read.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task DiscoveryAndDeviceApiAgainstStandIn()
    {
        int port = FreePort();
        using var stub = new AlpacaDeviceStub(new[] { "--port", port.ToString(), "--dome-azimuth", "123.5", "--shutter", "Open" });

        var servers = await AlpacaDiscovery.DiscoverAsync(TimeSpan.FromSeconds(1), IPAddress.Loopback);
        AlpacaServer server = Assert.Single(servers);
        Assert.Equal(port, server.Port);
        Assert.Equal(new[] { "Dome", "Telescope" }, server.Devices.Select(d => d.DeviceType));

        var dome = new AlpacaDeviceClient(server.Address.ToString(), server.Port, "Dome", 0);
        var notConnected = await Assert.ThrowsAsync<InvalidOperationException>(() => dome.GetAsync("azimuth"));
        Assert.Equal("Not connected", notConnected.Message);
        await dome.PutAsync("connected", ("Connected", "true"));
        Assert.Equal(123.5, (await dome.GetAsync("azimuth")).GetDouble());
        Assert.Equal(0, (await dome.GetAsync("shutterstatus")).GetInt32());

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => dome.GetAsync("focusposition"));
        Assert.Equal("GET focusposition is not implemented", unknown.Message);
    }
}
