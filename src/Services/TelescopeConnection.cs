using System.Windows.Threading;
using DomeSim.Alpaca;
using DomeSim.Core.Configuration;
using DomeSim.Core.Kinematics;

namespace DomeSim.App.Services;

/// <summary>A live Alpaca telescope feeding its sidereal time, pointing and side of pier into the state.</summary>
public sealed class TelescopeConnection : DeviceConnection
{
    private readonly ObservatoryState _state;
    private readonly ObservatoryConfig _config;

    public TelescopeConnection(ObservatoryState state, ObservatoryConfig config, DeviceEndpointSettings endpoint, Dispatcher dispatcher)
        : base("telescope", endpoint, dispatcher)
    {
        _state = state;
        _config = config;
    }

    protected override async Task PollAsync(AlpacaDeviceClient client)
    {
        double siderealTime = (await client.GetAsync("siderealtime")).GetDouble();
        double ra = (await client.GetAsync("rightascension")).GetDouble();
        double dec = (await client.GetAsync("declination")).GetDouble();
        var side = (PierSide)(await client.GetAsync("sideofpier")).GetInt32();
        await ApplyAsync(() =>
        {
            // Sidereal time first, so the hour angle behind the derived alt/az is the device's.
            _state.SiderealTimeHours = siderealTime;
            _state.SetEquatorial(ra, dec, _config.Site.LatitudeDeg);
            _state.PierSide = side;
        });
    }
}
