using DomeSim.Core.Configuration;
using DomeSim.Core.Numerics;

namespace DomeSim.Core.Kinematics;

/// <summary>
/// The mount's pose: the pier from <see cref="PierBase"/> to <see cref="PierTop"/>, the axes meeting at
/// <see cref="AxisPoint"/>, unit axes and pointing, and the main optic's axis origin.
/// </summary>
public sealed record MountPose(
    PierSide PierSide, double PierHeightM, Vec3 PierBase, Vec3 PierTop, Vec3 AxisPoint,
    Vec3 PrimaryAxis, Vec3 SecondaryAxis, Vec3 Pointing, Vec3 OpticOrigin);

/// <summary>Mount geometry from the configuration and the pointing.</summary>
public static class MountKinematics
{
    /// <summary>Height of the head above the pier top: its base plus the tilted primary axis.</summary>
    private static double HeadHeight(MountConfig mount, double polarAltDeg) =>
        mount.HeadHeightM + mount.PolarAxisLengthM * Math.Sin(Angle.DegToRad(polarAltDeg));

    /// <summary>The pier height that puts the axes at the wanted height; never below zero.</summary>
    public static double PierHeightForAxisHeight(MountConfig mount, double polarAltDeg, double axisHeightM) =>
        Math.Max(0.0, axisHeightM - HeadHeight(mount, polarAltDeg));

    /// <summary>Unit vector towards an altitude and azimuth.</summary>
    public static Vec3 Direction(double altDeg, double azDeg)
    {
        double alt = Angle.DegToRad(altDeg), az = Angle.DegToRad(azDeg);
        return new Vec3(Math.Cos(alt) * Math.Sin(az), Math.Cos(alt) * Math.Cos(az), Math.Sin(alt));
    }

    /// <summary>The pose for the configuration pointing where the state says.</summary>
    public static MountPose Pose(ObservatoryConfig config, ObservatoryState state)
    {
        MountConfig mount = config.Mount;
        double polarAlt = config.EffectivePolarAltitudeDeg;
        double hemisphere = config.Site.LatitudeDeg < 0 ? -1.0 : 1.0;
        double pierHeight = PierHeightForAxisHeight(mount, polarAlt, config.MountAxisHeightM);
        var pierBase = new Vec3(mount.OffsetEastM, mount.OffsetNorthM, 0.0);
        var pierTop = pierBase + new Vec3(0, 0, pierHeight);
        Vec3 axisPoint = pierTop + new Vec3(0, 0, HeadHeight(mount, polarAlt));
        // The raised pole: north in the northern hemisphere, south in the southern.
        Vec3 primary = Direction(polarAlt, hemisphere > 0 ? 0.0 : 180.0);
        Vec3 pointing = Direction(state.TelescopeAltitudeDeg, state.TelescopeAzimuthDeg);

        PierSide side = state.PierSide != PierSide.Unknown ? state.PierSide
            : state.HourAngleHours >= 0 ? PierSide.East : PierSide.West;
        // +1 puts the optic on the right of the pointing with the primary axis up. A German mount's
        // East side is east of the primary axis, which is the left in the north.
        double right = mount.Type == MountType.GermanEquatorial
            ? (side == PierSide.East ? -hemisphere : hemisphere)
            : (mount.ArmSide == ArmSide.Right ? 1.0 : -1.0);
        Vec3 across = Vec3.Cross(pointing, primary);
        // Pointing along the primary axis leaves the side undefined; east-west is taken then.
        if (across.LengthSquared < 1e-12) across = new Vec3(-hemisphere, 0, 0);
        Vec3 secondary = across.Normalized() * right;

        return new MountPose(side, pierHeight, pierBase, pierTop, axisPoint, primary, secondary, pointing,
            axisPoint + secondary * mount.AxisOffsetM);
    }
}
