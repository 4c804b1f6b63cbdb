namespace DomeSim.Core.Numerics;

/// <summary>Sidereal time and equatorial/horizon conversions. Azimuth runs from north through east.</summary>
public static class AstroMath
{
    private static readonly DateTime J2000 = new(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>Local mean sidereal time in hours, [0, 24).</summary>
    public static double LocalMeanSiderealTimeHours(DateTime utc, double longitudeDeg)
    {
        double days = (utc.ToUniversalTime() - J2000).TotalDays;
        return Wrap24(18.697374558 + 24.06570982441908 * days + longitudeDeg / 15.0);
    }

    /// <summary>The right ascension, [0, 24), that has the given hour angle at the given sidereal time.</summary>
    public static double RightAscensionHours(double lstHours, double haHours) => Wrap24(lstHours - haHours);

    /// <summary>Hour angle and declination to altitude and azimuth, all in degrees but the hour angle.</summary>
    public static (double AltitudeDeg, double AzimuthDeg) EquatorialToHorizon(double haHours, double decDeg, double latDeg)
    {
        var (alt, az) = Rotate(haHours * 15.0, decDeg, latDeg);
        return (alt, Angle.Normalize360(az));
    }

    /// <summary>Altitude and azimuth to hour angle (hours, (-12, 12]) and declination.</summary>
    public static (double HourAngleHours, double DeclinationDeg) HorizonToEquatorial(double altDeg, double azDeg, double latDeg)
    {
        // The conversion is its own inverse when azimuth stands for hour angle.
        var (dec, ha) = Rotate(azDeg, altDeg, latDeg);
        return (Angle.Normalize180(ha) / 15.0, dec);
    }

    private static (double, double) Rotate(double angleDeg, double elevationDeg, double latDeg)
    {
        double h = Angle.DegToRad(angleDeg), e = Angle.DegToRad(elevationDeg), p = Angle.DegToRad(latDeg);
        double sinOut = Math.Sin(e) * Math.Sin(p) + Math.Cos(e) * Math.Cos(p) * Math.Cos(h);
        double across = Math.Atan2(-Math.Cos(e) * Math.Sin(h),
            Math.Sin(e) * Math.Cos(p) - Math.Cos(e) * Math.Sin(p) * Math.Cos(h));
        return (Angle.RadToDeg(Math.Asin(Math.Clamp(sinOut, -1.0, 1.0))), Angle.RadToDeg(across));
    }

    private static double Wrap24(double hours) => Angle.Normalize360(hours * 15.0) / 15.0;
}
