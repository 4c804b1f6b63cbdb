/*
 * Names five view presets with fixed integer values.
 */
namespace DomeSim.App.Rendering;

public enum ViewPreset
{
    Isometric = 0,
    Top = 1,
    South = 2,
    East = 3,
    Inside = 4,
}
