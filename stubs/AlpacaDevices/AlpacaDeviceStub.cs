// STAND-IN: an ASCOM Alpaca server with one dome (#0) and one telescope (#0), since no real devices
// can be had here. It answers discovery (broadcast too) and serves the members DomeSim reads, on any
// of this machine's addresses or names.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DomeSim.Stubs.AlpacaDevices;

/// <summary>An Alpaca server holding the state of a dome and a telescope.</summary>
public sealed class AlpacaDeviceStub : IDisposable
{
    /// <summary>
    /// Every reply, errors included, goes out with HTTP status 200. Alpaca servers answer an
    /// unknown device type or number with HTTP 400, but this stub puts 0x400 in the JSON body
    /// instead.
    /// </summary>
    private static readonly string[] ShutterNames = { "Open", "Closed", "Opening", "Closing", "Error" };
    private readonly HttpListener _http = new();
    private readonly UdpClient _discovery;
    private readonly Dictionary<string, Dictionary<string, object>> _devices;

    /// <summary>The HTTP port the device API is served on.</summary>
    public int Port { get; }

    /// <summary>
    /// Options as on the command line: --port, --dome-azimuth, --shutter (a name), --shutter-altitude
    /// (also makes the altitude settable), --ra, --dec, --sidereal, --pier-side (East, West or Unknown).
    /// </summary>
    public AlpacaDeviceStub(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        double Number(string name, double fallback) => double.Parse(Option(name) ?? fallback.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

        Port = (int)Number("--port", 11111);
        string pier = Option("--pier-side") ?? "Unknown";
        _devices = new()
        {
            ["dome"] = new()
            {
                ["connected"] = false, ["name"] = "Stand-in dome", ["azimuth"] = Number("--dome-azimuth", 0),
                ["altitude"] = Number("--shutter-altitude", 90), ["cansetaltitude"] = Option("--shutter-altitude") is not null,
                ["shutterstatus"] = Array.IndexOf(ShutterNames, Option("--shutter") ?? "Closed"), ["slewing"] = false,
            },
            ["telescope"] = new()
            {
                ["connected"] = false, ["name"] = "Stand-in telescope", ["rightascension"] = Number("--ra", 0),
                ["declination"] = Number("--dec", 0), ["siderealtime"] = Number("--sidereal", 0),
                ["sideofpier"] = pier == "East" ? 0 : pier == "West" ? 1 : -1,
            },
        };
        _http.Prefixes.Add($"http://*:{Port}/");
        _http.Start();
        _discovery = new UdpClient(new IPEndPoint(IPAddress.Any, 32227));
        _ = ServeHttpAsync();
        _ = AnswerDiscoveryAsync();
    }

    private async Task AnswerDiscoveryAsync()
    {
        byte[] answer = Encoding.ASCII.GetBytes($"{{\"AlpacaPort\":{Port}}}");
        while (true)
        {
            UdpReceiveResult probe;
            try { probe = await _discovery.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            if (Encoding.ASCII.GetString(probe.Buffer).StartsWith("alpacadiscovery1"))
                await _discovery.SendAsync(answer, answer.Length, probe.RemoteEndPoint);
        }
    }

    private async Task ServeHttpAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            object reply = Handle(context.Request);
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(reply);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private object Handle(HttpListenerRequest request)
    {
        string[] path = request.Url!.AbsolutePath.Trim('/').ToLowerInvariant().Split('/');
        // Of the management API, only the list of configured devices is served here. Alpaca
        // servers also answer apiversions and the server description.
        if (string.Join('/', path) == "management/v1/configureddevices")
            return Reply(new[]
            {
                new { DeviceName = "Stand-in dome", DeviceType = "Dome", DeviceNumber = 0, UniqueID = "domesim-stub-dome" },
                new { DeviceName = "Stand-in telescope", DeviceType = "Telescope", DeviceNumber = 0, UniqueID = "domesim-stub-telescope" },
            });
        if (path.Length != 5 || path[0] != "api" || path[3] != "0" || !_devices.TryGetValue(path[2], out var device))
            return Error(0x400, $"/{string.Join('/', path)} is not a device served here");
        string member = path[4];
        lock (device)
        {
            if (request.HttpMethod == "PUT" && member == "connected")
            {
                string form = new StreamReader(request.InputStream).ReadToEnd();
                device["connected"] = form.Split('&').Contains("Connected=true", StringComparer.OrdinalIgnoreCase);
                return Reply(null);
            }
            if (request.HttpMethod != "GET" || !device.TryGetValue(member, out object? value))
                return Error(0x400, $"{request.HttpMethod} {member} is not implemented");
            return member is "connected" or "name" || (bool)device["connected"] ? Reply(value) : Error(0x407, "Not connected");
        }
    }

    /// <summary>
    /// Alpaca replies also carry ClientTransactionID and ServerTransactionID, and this stub leaves
    /// both out.
    /// </summary>
    private static object Reply(object? value) => new { Value = value, ErrorNumber = 0, ErrorMessage = "" };
    private static object Error(int number, string message) => new { ErrorNumber = number, ErrorMessage = message };

    /// <summary>Stops serving.</summary>
    public void Dispose()
    {
        _http.Close();
        _discovery.Dispose();
    }
}
