/*
 * Device-list entry that shows fixed text and always reports itself unselectable.
 */
namespace DomeSim.App.ViewModels;

/// <summary>A non-selectable placeholder row.</summary>
public sealed record DeviceListPlaceholder(string Display) : IDeviceListEntry
{
    public bool IsSelectable => false;
    /// <summary>
    /// String conversion yields the placeholder text itself.
    /// </summary>
    public override string ToString() => Display;
}
