namespace DomeSim.App.ViewModels;

/// <summary>
/// One row in the device browser / device list.
/// </summary>
public interface IDeviceListEntry
{
    /// <summary>
    /// Text shown for this row in the list.
    /// </summary>
    string Display { get; }
    /// <summary>
    /// Whether this row can be selected.
    /// </summary>
    bool IsSelectable { get; }
}
