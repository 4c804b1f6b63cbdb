namespace DomeSim.Core.Configuration;

public enum OpticType { Refractor, Reflector, Catadioptric }

/// <summary>How an optic is placed; <see cref="Custom"/> leaves its offsets to the user.</summary>
public enum MountingPreset { Custom, OnMount, SideLeft, SideRight, PiggybackAbove, PiggybackBelow }

/// <summary>One optical tube and where it sits on the mount or on another optic.</summary>
public sealed class OpticConfig : ObservableObject
{
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = "Optic";
    private OpticType _type;
    private double _apertureMm = 100.0;
    private double _maxDiameterMm = 120.0;
    private double _lengthMm = 700.0;
    private MountingPreset _preset;
    private string? _parentId;
    private double _offsetLateralMm;
    private double _offsetVerticalMm;
    private double _offsetAxialMm;

    /// <summary>Stable identity that <see cref="ParentId"/> refers to.</summary>
    public string Id { get => _id; set => Set(ref _id, value); }
    public string Name { get => _name; set => Set(ref _name, value); }
    public OpticType Type { get => _type; set => Set(ref _type, value); }
    public double ApertureMm { get => _apertureMm; set => Set(ref _apertureMm, value); }

    /// <summary>Outer diameter of the tube.</summary>
    public double MaxDiameterMm { get => _maxDiameterMm; set => Set(ref _maxDiameterMm, value); }
    public double LengthMm { get => _lengthMm; set => Set(ref _lengthMm, value); }
    public MountingPreset Preset { get => _preset; set => Set(ref _preset, value); }

    /// <summary>The optic this one is piggybacked on, or null when it sits on the mount.</summary>
    public string? ParentId { get => _parentId; set => Set(ref _parentId, value); }

    /// <summary>Offset across the tube, along optical forward × up.</summary>
    public double OffsetLateralMm { get => _offsetLateralMm; set => Set(ref _offsetLateralMm, value); }

    /// <summary>Offset along the secondary axis, away from the primary axis.</summary>
    public double OffsetVerticalMm { get => _offsetVerticalMm; set => Set(ref _offsetVerticalMm, value); }

    /// <summary>Offset along the pointing direction.</summary>
    public double OffsetAxialMm { get => _offsetAxialMm; set => Set(ref _offsetAxialMm, value); }

    public StyleConfig Style { get; }

    public OpticConfig() => Style = Track(new StyleConfig { ColorHex = "#7CFFB2" });

    /// <summary>A copy of every value, under a new <see cref="Id"/>.</summary>
    public OpticConfig Clone()
    {
        var copy = new OpticConfig();
        ObservatoryConfig.CopyValues(this, copy);
        copy.Id = Guid.NewGuid().ToString("N");
        return copy;
    }
}
