using DomeSim.Core.Configuration;
using DomeSim.Core.Numerics;

namespace DomeSim.Core.Kinematics;

/// <summary>Shutter status, numbered as Alpaca's ShutterStatus.</summary>
public enum ShutterState { Open, Closed, Opening, Closing, Error }

/// <summary>Side of pier, numbered as Alpaca's SideOfPier.</summary>
public enum PierSide { East = 0, West = 1, Unknown = -1 }

/// <summary>The live or manual state of dome and telescope.</summary>
public sealed class ObservatoryState : ObservableObject
{
    private double _domeAzimuthDeg;
    private double _domeShutterAltitudeDeg = 90.0;
    private ShutterState _shutterState;
    private bool _domeCanSetAltitude;
    private bool _domeSlewing;
    private double _telescopeAltitudeDeg = 90.0;
    private double _telescopeAzimuthDeg;
    private double _rightAscensionHours;
    private double _declinationDeg;
    private double _siderealTimeHours;
    private PierSide _pierSide = PierSide.Unknown;

    /// <summary>Azimuth the slot faces.</summary>
    public double DomeAzimuthDeg { get => _domeAzimuthDeg; set => Set(ref _domeAzimuthDeg, value); }

    /// <summary>Where the shutter edge stands, in slot degrees, when the dome can set it.</summary>
    public double DomeShutterAltitudeDeg { get => _domeShutterAltitudeDeg; set => Set(ref _domeShutterAltitudeDeg, value); }
    public ShutterState ShutterState { get => _shutterState; set => Set(ref _shutterState, value); }
    public bool DomeCanSetAltitude { get => _domeCanSetAltitude; set => Set(ref _domeCanSetAltitude, value); }
    public bool DomeSlewing { get => _domeSlewing; set => Set(ref _domeSlewing, value); }
    public double TelescopeAltitudeDeg { get => _telescopeAltitudeDeg; set => Set(ref _telescopeAltitudeDeg, value); }
    public double TelescopeAzimuthDeg { get => _telescopeAzimuthDeg; set => Set(ref _telescopeAzimuthDeg, value); }
    public double RightAscensionHours { get => _rightAscensionHours; set => Set(ref _rightAscensionHours, value); }
    public double DeclinationDeg { get => _declinationDeg; set => Set(ref _declinationDeg, value); }
    public double SiderealTimeHours { get => _siderealTimeHours; set => Set(ref _siderealTimeHours, value); }
    public PierSide PierSide { get => _pierSide; set => Set(ref _pierSide, value); }

    /// <summary>Sidereal time less right ascension, in (-12, 12], so it advances with the clock.</summary>
    public double HourAngleHours => Angle.Normalize180((SiderealTimeHours - RightAscensionHours) * 15.0) / 15.0;

    /// <summary>Points at right ascension and declination and derives altitude and azimuth.</summary>
    public void SetEquatorial(double raHours, double decDeg, double latDeg)
    {
        RightAscensionHours = raHours;
        DeclinationDeg = decDeg;
        (TelescopeAltitudeDeg, TelescopeAzimuthDeg) = AstroMath.EquatorialToHorizon(HourAngleHours, decDeg, latDeg);
    }

    /// <summary>Points at altitude and azimuth and derives right ascension and declination.</summary>
    public void SetHorizon(double altDeg, double azDeg, double latDeg)
    {
        TelescopeAltitudeDeg = altDeg;
        TelescopeAzimuthDeg = azDeg;
        (double ha, DeclinationDeg) = AstroMath.HorizonToEquatorial(altDeg, azDeg, latDeg);
        RightAscensionHours = AstroMath.RightAscensionHours(SiderealTimeHours, ha);
    }
}
