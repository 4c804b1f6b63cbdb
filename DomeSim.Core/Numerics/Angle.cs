/*
 * Converts between degrees and radians and wraps angles into the [0, 360) and (-180, 180] ranges.
 */
namespace DomeSim.Core.Numerics;

/// <summary>Degree/radian conversion and wrapping.</summary>
public static class Angle
{
    public static double DegToRad(double degrees) => degrees * Math.PI / 180.0;
    public static double RadToDeg(double radians) => radians * 180.0 / Math.PI;

    /// <summary>Wraps to [0, 360).</summary>
    public static double Normalize360(double degrees)
    {
        // The % operator keeps the sign of its left operand, so -30 gives -30 here, and the next
        // line turns that into 330.
        double d = degrees % 360.0;
        return d < 0 ? d + 360.0 : d;
    }

    /// <summary>Wraps to (-180, 180].</summary>
    public static double Normalize180(double degrees)
    {
        // For example, 270 wraps to -90, while 180 stays 180.
        double d = Normalize360(degrees);
        return d > 180.0 ? d - 360.0 : d;
    }
}
