using System.Text.Json.Serialization;

namespace DomeSim.Core.Configuration;

/// <summary>Which part of the slot the shutter edge opens when the shutter altitude can be set.</summary>
public enum ShutterOpenDirection { Upward, Downward }

/// <summary>The dome: a hemisphere on a cylindrical wall, with a parallel-sided shutter slot.</summary>
public sealed class DomeConfig : ObservableObject
{
    private double _radiusM = 1.5;
    private double _baseHeightM = 2.0;
    private double _shutterWidthM = 0.8;
    private double _shutterStartDeg;
    private double _shutterEndDeg = 110.0;
    private ShutterOpenDirection _openDirection;

    /// <summary>Hemisphere radius in metres.</summary>
    public double RadiusM { get => _radiusM; set { if (Set(ref _radiusM, value)) Raise(nameof(ShutterWidthDeg)); } }

    /// <summary>Height of the spring line (the hemisphere's centre) above the floor.</summary>
    public double BaseHeightM { get => _baseHeightM; set => Set(ref _baseHeightM, value); }

    /// <summary>Width of the slot in metres.</summary>
    public double ShutterWidthM { get => _shutterWidthM; set { if (Set(ref _shutterWidthM, value)) Raise(nameof(ShutterWidthDeg)); } }

    /// <summary>The slot's width as an angle seen from the dome centre.</summary>
    [JsonIgnore]
    public double ShutterWidthDeg => 2.0 * Numerics.Angle.RadToDeg(Math.Asin(Math.Clamp(ShutterWidthM / 2.0 / RadiusM, -1.0, 1.0)));

    /// <summary>Where the slot starts: 0 at the horizon on the slot side, 90 at the zenith.</summary>
    public double ShutterStartDeg { get => _shutterStartDeg; set => Set(ref _shutterStartDeg, value); }

    /// <summary>Where the slot ends; past 90 it reaches over the zenith.</summary>
    public double ShutterEndDeg { get => _shutterEndDeg; set => Set(ref _shutterEndDeg, value); }

    public ShutterOpenDirection OpenDirection { get => _openDirection; set => Set(ref _openDirection, value); }

    public StyleConfig Style { get; }

    public DomeConfig() => Style = Track(new StyleConfig());
}
