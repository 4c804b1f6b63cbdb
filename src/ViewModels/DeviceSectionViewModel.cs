using System.Collections.ObjectModel;
using DomeSim.Alpaca;
using DomeSim.App.Services;
using DomeSim.Core.Configuration;

namespace DomeSim.App.ViewModels;

/// <summary>
/// One connectable device shown in the Devices tab. Holds the manually-editable <see cref="DeviceEndpointSettings"/>
/// (which the Connect button uses, regardless of discovery) plus the auto-discovered devices that can be picked
/// from the list.
/// </summary>
public sealed class DeviceSectionViewModel : ObservableObject
{
    public const string EmptyLabel = "No devices found";

    private readonly Action _persist;
    private IDeviceListEntry? _selectedCandidate;
    private bool _applyingSelection;

    /// <summary>The devices/placeholder shown in the list. Bind ListBox.ItemsSource and SelectedItem to this.</summary>
    public ObservableCollection<IDeviceListEntry> Candidates { get; } = new();

    public DeviceSectionViewModel(string title, string alpacaDeviceType, DeviceConnection connection, Action persist)
    {
        Title = title;
        AlpacaDeviceType = alpacaDeviceType;
        Connection = connection;
        _persist = persist;

        // Both commands depend on CanConnect, so exactly one of Connect or Disconnect is enabled
        // at any time.
        ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => Connection.CanConnect);
        DisconnectCommand = new AsyncRelayCommand(DisconnectAsync, () => !Connection.CanConnect);
        // Both events refresh the commands, because CanConnect can change through either one.
        Connection.PropertyChanged += (_, _) => RefreshCommands();
        Connection.Changed += (_, _) => RefreshCommands();

        // The list starts out holding the placeholder, so the ListBox shows the empty label before
        // any discovery runs.
        ShowEmptyPlaceholder();
    }

    public string Title { get; }

    /// <summary>The matching Alpaca device-type (e.g. "Dome"); used to filter discovery results.</summary>
    public string AlpacaDeviceType { get; }

    public DeviceConnection Connection { get; }

    /// <summary>The persisted endpoint this section connects to (Host / Port / DeviceNumber / DisplayName).</summary>
    public DeviceEndpointSettings Endpoint => Connection.Endpoint;

    /// <summary>
    /// Matching <see cref="DiscoveredDevice"/>s - what <see cref="CandidateSummary"/> counts.
    /// Derived from <see cref="Candidates"/>.
    /// </summary>
    public IEnumerable<DiscoveredDevice> Devices => Candidates.OfType<DiscoveredDevice>();

    public AsyncRelayCommand ConnectCommand { get; }
    public AsyncRelayCommand DisconnectCommand { get; }

    /// <summary>
    /// The selected list entry. Picking a discovered device copies its address/port/device number into
    /// <see cref="Endpoint"/> (without connecting), which then fills the editable boxes below the list.
    /// </summary>
    public IDeviceListEntry? SelectedCandidate
    {
        get => _selectedCandidate;
        set
        {
            // Set returns false when the same entry is picked again, so re-selecting does not
            // overwrite address edits typed since the last pick.
            if (!Set(ref _selectedCandidate, value))
            {
                return;
            }

            if (value is not DiscoveredDevice device)
            {
                return; // the empty placeholder - nothing to copy
            }

            // While this flag is set, RefreshCommands skips raising Endpoint, so connection events
            // fired by the four assignments below do not make the bound boxes re-read a
            // half-copied endpoint.
            _applyingSelection = true;
            try
            {
                Endpoint.Host = device.Server.Address.ToString();
                Endpoint.Port = device.Server.Port;
                Endpoint.DeviceNumber = device.Info.DeviceNumber;
                Endpoint.DisplayName = device.Info.DeviceName;
            }
            finally
            {
                _applyingSelection = false;
            }
        }
    }

    /// <summary>
    /// Feeds in the latest discovery results: shows every matching device, selects the one already in
    /// <see cref="Endpoint"/> when there is one, otherwise the first. With nothing found, shows the empty
    /// placeholder.
    /// </summary>
    public void OfferDiscovered(IEnumerable<AlpacaServer> servers)
    {
        // Clear also removes the placeholder. Every path below either refills the list or adds the
        // placeholder back, so the list is never left empty.
        Candidates.Clear();
        foreach (var server in servers)
        {
            foreach (var device in server.Devices)
            {
                // The comparison ignores case, so a reported "dome" matches "Dome".
                if (device.DeviceType.Equals(AlpacaDeviceType, StringComparison.OrdinalIgnoreCase))
                {
                    Candidates.Add(new DiscoveredDevice(server, device));
                }
            }
        }

        if (Candidates.Count == 0)
        {
            ShowEmptyPlaceholder();
            return;
        }

        // Prefer the entry that already matches the endpoint, so a refreshed discovery does not
        // replace a configured device with whichever one happens to be listed first.
        var existing = Devices.FirstOrDefault(c => c.Matches(Endpoint));
        if (existing is not null)
        {
            // Re-assert the selection without copying into the endpoint, which already matches it.
            Set(ref _selectedCandidate, existing, nameof(SelectedCandidate));
        }
        else
        {
            // This goes through the property setter on purpose, so the first device's address is
            // copied into the endpoint.
            SelectedCandidate = Devices.First();
        }

        RaiseListState();
    }

    private void ShowEmptyPlaceholder()
    {
        Candidates.Clear();
        Candidates.Add(new DeviceListPlaceholder(EmptyLabel));
        // Set is called directly because the placeholder has nothing to copy. It keeps the
        // selection from pointing at an entry that Clear has removed.
        Set(ref _selectedCandidate, Candidates[0], nameof(SelectedCandidate));
        RaiseListState();
    }

    private void RaiseListState()
    {
        Raise(nameof(HasCandidates));
        Raise(nameof(CandidateSummary));
        Raise(nameof(Devices));
    }

    /// <summary>True when at least one real device was found (placeholders don't count).</summary>
    public bool HasCandidates => Devices.Any();

    /// <summary>Shown above the candidate list, e.g. "2 dome devices found." or a nudge when there are none.</summary>
    public string CandidateSummary
    {
        get
        {
            // Only DiscoveredDevice entries are counted, so the placeholder on its own counts as
            // 0.
            var found = Devices.Count();
            return found switch
            {
                0 => $"No {Title.ToLowerInvariant()} devices found yet. Discover Alpaca devices, or type an address below.",
                1 => $"1 {Title.ToLowerInvariant()} device found.",
                _ => $"{found} {Title.ToLowerInvariant()} devices found.",
            };
        }
    }

    /// <summary>Where we'd connect: the configured display name plus its address, if any.</summary>
    public string EndpointSummary
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Endpoint.DisplayName))
            {
                return Endpoint.DisplayName + " - " + Endpoint.Address;
            }
            return Endpoint.Address;
        }
    }

    private async Task ConnectAsync()
    {
        await Connection.ConnectAsync();
        if (Connection.IsConnected)
        {
            // Remember what the device calls itself for next time, so its name shows before connecting again.
            if (!string.IsNullOrWhiteSpace(Connection.DeviceName))
            {
                // A blank reported name keeps the stored DisplayName instead of wiping it.
                Endpoint.DisplayName = Connection.DeviceName;
            }
            // Settings are saved only after a successful connection. A failed attempt leaves the
            // saved file unchanged.
            _persist();
        }
        // This is raised whether or not the connection succeeded, because the display name may
        // have changed above.
        Raise(nameof(EndpointSummary));
        RefreshCommands();
    }

    private async Task DisconnectAsync()
    {
        await Connection.DisconnectAsync();
        RefreshCommands();
    }

    private void RefreshCommands()
    {
        ConnectCommand.RaiseCanExecuteChanged();
        DisconnectCommand.RaiseCanExecuteChanged();
        Raise(nameof(EndpointSummary));
        // Keep the editable boxes in sync with the persisted endpoint, unless a list pick is already filling them in itself.
        if (!_applyingSelection)
        {
            Raise(nameof(Endpoint));
        }
    }
}
