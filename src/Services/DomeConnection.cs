/*
 * Polls an Alpaca dome for azimuth, shutter status, slewing and altitude support, then writes them
 * into the shared observatory state on the dispatcher's thread.
 */
using System.Windows.Threading;
using DomeSim.Alpaca;
using DomeSim.Core.Configuration;
using DomeSim.Core.Kinematics;

namespace DomeSim.App.Services;

/// <summary>A live Alpaca dome feeding its azimuth and shutter into the state.</summary>
public sealed class DomeConnection : DeviceConnection
{
    private readonly ObservatoryState _state;

    public DomeConnection(ObservatoryState state, DeviceEndpointSettings endpoint, Dispatcher dispatcher)
        : base("dome", endpoint, dispatcher) => _state = state;

    protected override async Task PollAsync(AlpacaDeviceClient client)
    {
        double azimuth = (await client.GetAsync("azimuth")).GetDouble();
        // The cast relies on ShutterState being numbered in Alpaca's ShutterStatus order.
        var shutter = (ShutterState)(await client.GetAsync("shutterstatus")).GetInt32();
        bool slewing = (await client.GetAsync("slewing")).GetBoolean();
        bool canSetAltitude = (await client.GetAsync("cansetaltitude")).GetBoolean();
        // Altitude is only read when the dome can set it; otherwise the state keeps its last
        // shutter edge.
        double? altitude = canSetAltitude ? (await client.GetAsync("altitude")).GetDouble() : null;
        // Every read finishes before this, so a failed read throws before any state field changes.
        await ApplyAsync(() =>
        {
            _state.DomeAzimuthDeg = azimuth;
            _state.ShutterState = shutter;
            _state.DomeSlewing = slewing;
            _state.DomeCanSetAltitude = canSetAltitude;
            if (altitude is { } edge) _state.DomeShutterAltitudeDeg = edge;
        });
    }
}
