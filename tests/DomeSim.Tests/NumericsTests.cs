using DomeSim.Core.Numerics;

namespace DomeSim.Tests;

public class NumericsTests
{
    [Fact]
    public void SiderealTimeAtKnownInstant()
    {
        // 2000-01-01 12:00 UT: GMST 18.697 h; at 15° east one hour later on the sidereal clock.
        var j2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(18.697374558, AstroMath.LocalMeanSiderealTimeHours(j2000, 0.0), 6);
        Assert.Equal(19.697374558, AstroMath.LocalMeanSiderealTimeHours(j2000, 15.0), 6);
        // 2024-03-20 00:00 UT: GMST 11h 52m 21s.
        Assert.Equal(11.8725, AstroMath.LocalMeanSiderealTimeHours(new DateTime(2024, 3, 20, 0, 0, 0, DateTimeKind.Utc), 0.0), 2);
    }

    [Theory]
    [InlineData(-3.0, 20.0, 48.0)]
    [InlineData(2.5, -10.0, 48.0)]
    [InlineData(11.0, 70.0, 48.0)]
    [InlineData(-1.0, -50.0, -33.0)]
    public void EquatorialHorizonRoundTrip(double ha, double dec, double lat)
    {
        var (alt, az) = AstroMath.EquatorialToHorizon(ha, dec, lat);
        var (ha2, dec2) = AstroMath.HorizonToEquatorial(alt, az, lat);
        Assert.Equal(ha, ha2, 9);
        Assert.Equal(dec, dec2, 9);
        // East of the meridian (negative hour angle) is east in azimuth.
        if (lat > 0 && alt > 0) Assert.Equal(ha < 0, az < 180.0);
    }
}
