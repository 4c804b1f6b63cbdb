using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DomeSim.Alpaca;

/// <summary>Finds Alpaca servers by the UDP discovery protocol and reads their configured devices.</summary>
public static class AlpacaDiscovery
{
    // The port Alpaca servers listen on for discovery.
    private const int DiscoveryPort = 32227;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Sends the discovery datagram to <paramref name="address"/> (the broadcast address when null),
    /// collects answers for <paramref name="timeout"/>, and returns each server whose device list could be read.
    /// </summary>
    public static async Task<IReadOnlyList<AlpacaServer>> DiscoverAsync(TimeSpan timeout, IPAddress? address = null)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        byte[] probe = Encoding.ASCII.GetBytes("alpacadiscovery1");
        await udp.SendAsync(probe, probe.Length, new IPEndPoint(address ?? IPAddress.Broadcast, DiscoveryPort));

        var answers = new HashSet<IPEndPoint>();
        using var window = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                UdpReceiveResult result = await udp.ReceiveAsync(window.Token);
                using JsonDocument reply = JsonDocument.Parse(result.Buffer);
                answers.Add(new IPEndPoint(result.RemoteEndPoint.Address, reply.RootElement.GetProperty("AlpacaPort").GetInt32()));
            }
        }
        catch (OperationCanceledException) { /* the listening window has closed */ }

        var servers = new List<AlpacaServer>();
        foreach (IPEndPoint server in answers)
        {
            try
            {
                using HttpResponseMessage response = await Http.GetAsync(
                    $"http://{server.Address}:{server.Port}/management/v1/configureddevices");
                JsonElement list = await AlpacaDeviceClient.ReadValueAsync(response);
                servers.Add(new AlpacaServer(server.Address, server.Port,
                    list.Deserialize<List<AlpacaDeviceInfo>>() ?? new List<AlpacaDeviceInfo>()));
            }
            catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException or TaskCanceledException)
            {
                // A server whose device list cannot be read is left out.
            }
        }
        return servers;
    }
}
