using System.Text.Json.Serialization;

namespace DomeSim.Core.Configuration;

public enum MountType { GermanEquatorial, Fork, AltAz }

/// <summary>Which side of the primary axis a fork or alt-az arm carries the optics on.</summary>
public enum ArmSide { Left, Right }

/// <summary>The mount: pier position, head dimensions and the offset of the optics from the axes.</summary>
public sealed class MountConfig : ObservableObject
{
    private MountType _type;
    private double _offsetEastM;
    private double _offsetNorthM;
    private double _headHeightM = 0.25;
    private double _polarAxisLengthM = 0.3;
    private double _axisOffsetM = 0.25;
    private ArmSide _armSide = ArmSide.Right;

    public MountType Type { get => _type; set { if (Set(ref _type, value)) Raise(nameof(IsEquatorial)); } }

    /// <summary>Whether the primary axis points at the pole.</summary>
    [JsonIgnore]
    public bool IsEquatorial => Type != MountType.AltAz;

    /// <summary>Pier position east of the dome axis, metres.</summary>
    public double OffsetEastM { get => _offsetEastM; set => Set(ref _offsetEastM, value); }

    /// <summary>Pier position north of the dome axis, metres.</summary>
    public double OffsetNorthM { get => _offsetNorthM; set => Set(ref _offsetNorthM, value); }

    /// <summary>Height of the head from the pier top to its base, before the tilted polar axis.</summary>
    public double HeadHeightM { get => _headHeightM; set => Set(ref _headHeightM, value); }

    /// <summary>Length of the primary axis housing; its tilt adds to the head height.</summary>
    public double PolarAxisLengthM { get => _polarAxisLengthM; set => Set(ref _polarAxisLengthM, value); }

    /// <summary>Distance from the primary axis to the main optic's axis along the secondary axis.</summary>
    public double AxisOffsetM { get => _axisOffsetM; set => Set(ref _axisOffsetM, value); }

    public ArmSide ArmSide { get => _armSide; set => Set(ref _armSide, value); }

    public StyleConfig Style { get; }

    public MountConfig() => Style = Track(new StyleConfig { ColorHex = "#FFB454" });
}
