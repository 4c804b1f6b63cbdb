/*
 * Defines four connection states, from Disconnected through Faulted.
 */
namespace DomeSim.App.Services;

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Faulted,
}
