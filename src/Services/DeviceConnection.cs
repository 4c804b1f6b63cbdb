using System.Windows.Threading;
using DomeSim.Alpaca;
using DomeSim.Core.Configuration;

namespace DomeSim.App.Services;

/// <summary>
/// A live Alpaca device: connects at <see cref="Endpoint"/>, then polls about once a second and
/// writes what it reads into the model on the dispatcher's thread.
/// </summary>
public abstract class DeviceConnection : ObservableObject, IAsyncDisposable
{
    private readonly string _deviceType;
    private readonly Dispatcher _dispatcher;
    private AlpacaDeviceClient? _client;
    private CancellationTokenSource? _polling;
    private ConnectionStatus _status;
    private string _deviceName = string.Empty;

    protected DeviceConnection(string deviceType, DeviceEndpointSettings endpoint, Dispatcher dispatcher)
    {
        _deviceType = deviceType;
        Endpoint = endpoint;
        _dispatcher = dispatcher;
    }

    /// <summary>Where to connect, as the user edits it.</summary>
    public DeviceEndpointSettings Endpoint { get; }

    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            if (!Set(ref _status, value)) return;
            Raise(nameof(CanConnect));
            Raise(nameof(IsConnected));
        }
    }

    /// <summary>Whether Connect may start: disconnected or faulted.</summary>
    public bool CanConnect => Status is ConnectionStatus.Disconnected or ConnectionStatus.Faulted;

    public bool IsConnected => Status == ConnectionStatus.Connected;

    /// <summary>The name the device reported on connect.</summary>
    public string DeviceName { get => _deviceName; private set => Set(ref _deviceName, value); }

    /// <summary>Raised after each poll has been applied to the model.</summary>
    public event EventHandler? Changed;

    /// <summary>Connects and starts polling; a failed call leaves the connection Faulted.</summary>
    public async Task ConnectAsync()
    {
        if (!CanConnect) return;
        Status = ConnectionStatus.Connecting;
        var client = new AlpacaDeviceClient(Endpoint.Host, Endpoint.Port, _deviceType, Endpoint.DeviceNumber);
        try
        {
            await client.PutAsync("connected", ("Connected", "true"));
            DeviceName = (await client.GetAsync("name")).GetString() ?? string.Empty;
            await PollAsync(client);
        }
        catch (Exception)
        {
            Status = ConnectionStatus.Faulted;
            return;
        }
        _client = client;
        _polling = new CancellationTokenSource();
        Status = ConnectionStatus.Connected;
        Changed?.Invoke(this, EventArgs.Empty);
        _ = PollLoopAsync(client, _polling.Token);
    }

    private async Task PollLoopAsync(AlpacaDeviceClient client, CancellationToken cancel)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancel);
                await PollAsync(client);
                if (cancel.IsCancellationRequested) return;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception) { Status = ConnectionStatus.Faulted; }
    }

    /// <summary>Stops polling and tells the device to disconnect; never throws.</summary>
    public async Task DisconnectAsync()
    {
        _polling?.Cancel();
        AlpacaDeviceClient? client = _client;
        _client = null;
        if (client is not null)
        {
            try { await client.PutAsync("connected", ("Connected", "false")); }
            catch (Exception) { /* the device may already be gone */ }
        }
        Status = ConnectionStatus.Disconnected;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    /// <summary>Reads the device's members and applies them through <see cref="ApplyAsync"/>.</summary>
    protected abstract Task PollAsync(AlpacaDeviceClient client);

    /// <summary>Runs <paramref name="apply"/> on the dispatcher's thread, since the window binds to the model.</summary>
    protected Task ApplyAsync(Action apply) => _dispatcher.InvokeAsync(apply).Task;
}
