using DomeSim.Core.Numerics;

namespace DomeSim.Core.Geometry;

/// <summary>An orbit camera: the eye on a sphere of <see cref="Distance"/> around <see cref="Target"/>, Z up.</summary>
public sealed class Camera
{
    public Vec3 Target { get; set; }
    public double Distance { get; set; } = 8.0;

    /// <summary>Direction from the target to the eye, from north through east.</summary>
    public double AzimuthDeg { get; set; } = 200.0;

    /// <summary>Height of the eye above the target's horizon, in degrees.</summary>
    public double ElevationDeg { get; set; } = 20.0;

    /// <summary>Vertical field of view.</summary>
    public double FieldOfViewDeg { get; set; } = 45.0;

    public Vec3 Eye => Target + Kinematics.MountKinematics.Direction(ElevationDeg, AzimuthDeg) * Distance;

    /// <summary>Aims at <paramref name="focus"/> from where a sphere of <paramref name="radius"/> fills the view.</summary>
    public void Frame(Vec3 focus, double radius)
    {
        Target = focus;
        Distance = radius / Math.Sin(Angle.DegToRad(FieldOfViewDeg) / 2.0);
    }

    /// <summary>Turns the eye around the target; elevation stays short of the poles.</summary>
    public void Orbit(double dx, double dy, double degreesPerPixel)
    {
        AzimuthDeg = Angle.Normalize360(AzimuthDeg - dx * degreesPerPixel);
        ElevationDeg = Math.Clamp(ElevationDeg + dy * degreesPerPixel, -89.0, 89.0);
    }

    /// <summary>Moves the target so the scene follows a drag of (dx, dy) pixels.</summary>
    public void Pan(double dx, double dy, double viewHeightPx)
    {
        double metresPerPixel = 2.0 * Distance * Math.Tan(Angle.DegToRad(FieldOfViewDeg) / 2.0) / Math.Max(1.0, viewHeightPx);
        var (right, up, _) = Axes();
        Target += (up * dy - right * dx) * metresPerPixel;
    }

    /// <summary>Moves closer by 15% a wheel notch (further for negative notches).</summary>
    public void Zoom(double notches) => Distance = Math.Max(0.05, Distance * Math.Pow(0.85, notches));

    /// <summary>A world point as (right, up, forward) from the eye; forward is positive in front.</summary>
    public Vec3 ToCameraSpace(Vec3 p)
    {
        var (right, up, forward) = Axes();
        Vec3 v = p - Eye;
        return new Vec3(Vec3.Dot(v, right), Vec3.Dot(v, up), Vec3.Dot(v, forward));
    }

    private (Vec3 Right, Vec3 Up, Vec3 Forward) Axes()
    {
        Vec3 forward = (Target - Eye).Normalized();
        Vec3 right = Vec3.Cross(forward, new Vec3(0, 0, 1)).Normalized();
        return (right, Vec3.Cross(right, forward), forward);
    }
}
