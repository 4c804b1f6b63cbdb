using DomeSim.Core.Configuration;
using DomeSim.Core.Numerics;

namespace DomeSim.Core.Kinematics;

/// <summary>How much of an optic's beam passes the open slot.</summary>
public enum BeamClearance { Clear, Clipped, Obstructed }

/// <summary>
/// One beam against the dome: the centre ray from <see cref="Origin"/> ends at <see cref="End"/>;
/// <see cref="Hits"/> when that is on the hemisphere. The rim rays are kept for drawing.
/// </summary>
public sealed record BeamAnalysis(
    Vec3 Origin, Vec3 End, bool Hits, bool InsideSlot, bool InsideOpenAperture, double ClearRimFraction,
    IReadOnlyList<(Vec3 Start, Vec3 End)> RimRays);

/// <summary>One optic's tube, from <see cref="Back"/> to its aperture at <see cref="Front"/>, and its beam.</summary>
public sealed record OpticAperture(OpticConfig Optic, Vec3 Back, Vec3 Front, BeamAnalysis Analysis)
{
    public string Name => Optic.Name;

    public BeamClearance Clearance => Analysis.ClearRimFraction >= 1.0 ? BeamClearance.Clear
        : Analysis.ClearRimFraction <= 0.0 ? BeamClearance.Obstructed : BeamClearance.Clipped;
}

/// <summary>Everything solved for one configuration and state: pose, slot, beams and the dome azimuth they need.</summary>
public sealed record ObservatorySolution(
    ObservatoryConfig Config, ObservatoryState State, MountPose Pose, DomeSlot Slot, BeamAnalysis Aperture,
    IReadOnlyList<OpticAperture> Apertures, double RequiredDomeAzimuthDeg, double RequiredAzimuthSpreadDeg,
    double DomeAzimuthErrorDeg)
{
    /// <summary>The optics whose beams are not clear.</summary>
    public IReadOnlyList<OpticAperture> ObstructedOptics { get; } =
        Apertures.Where(a => a.Clearance != BeamClearance.Clear).ToList();

    /// <summary>Every beam clear; with no optics, the mount's own axis.</summary>
    public bool AllBeamsClear => Apertures.Count > 0 ? ObstructedOptics.Count == 0 : Aperture.InsideOpenAperture;
}

/// <summary>Solves where each optic's beam meets the dome and whether it passes the open slot.</summary>
public static class ObservatorySolver
{
    private const int RimRays = 24;

    public static ObservatorySolution Solve(ObservatoryConfig config, ObservatoryState state)
    {
        MountPose pose = MountKinematics.Pose(config, state);
        DomeSlot slot = DomeSlot.From(config.Dome, state);
        Vec3 forward = pose.Pointing, up = pose.SecondaryAxis, lateral = Vec3.Cross(forward, up);

        var apertures = new List<OpticAperture>();
        foreach (OpticConfig optic in config.Optics)
        {
            // A piggybacked optic adds its carriers' offsets; the count bounds a parent loop.
            double l = 0, v = 0, a = 0;
            OpticConfig? link = optic;
            for (int depth = 0; link is not null && depth < config.Optics.Count; depth++)
            {
                l += link.OffsetLateralMm; v += link.OffsetVerticalMm; a += link.OffsetAxialMm;
                link = link.ParentId is null ? null : config.Optics.FirstOrDefault(o => o.Id == link.ParentId);
            }
            Vec3 centre = pose.OpticOrigin + (lateral * l + up * v + forward * a) / 1000.0;
            Vec3 half = forward * (optic.LengthMm / 2000.0);
            apertures.Add(new OpticAperture(optic, centre - half, centre + half,
                Analyse(centre + half, forward, up, lateral, optic.ApertureMm / 2000.0, config.Dome, slot)));
        }
        BeamAnalysis axis = Analyse(pose.OpticOrigin, forward, up, lateral, 0.0, config.Dome, slot);

        var azimuths = (apertures.Count > 0 ? apertures.Select(o => o.Analysis.End) : new[] { axis.End })
            .Select(p => Angle.Normalize360(Angle.RadToDeg(Math.Atan2(p.X, p.Y)))).Order().ToList();
        // The smallest arc holding every azimuth lies opposite the largest gap between them.
        double gap = -1.0, start = 0.0;
        for (int i = 0; i < azimuths.Count; i++)
        {
            double next = i + 1 < azimuths.Count ? azimuths[i + 1] : azimuths[0] + 360.0;
            if (next - azimuths[i] > gap) { gap = next - azimuths[i]; start = next; }
        }
        double spread = 360.0 - gap, required = Angle.Normalize360(start + spread / 2.0);
        return new ObservatorySolution(config, state, pose, slot, axis, apertures, required, spread,
            Angle.Normalize180(state.DomeAzimuthDeg - required));
    }

    private static BeamAnalysis Analyse(Vec3 origin, Vec3 forward, Vec3 up, Vec3 lateral, double radius,
                                        DomeConfig dome, DomeSlot slot)
    {
        var centre = new Vec3(0, 0, dome.BaseHeightM);
        var (end, hits) = Cast(origin, forward, dome);
        var rays = new List<(Vec3, Vec3)>();
        int clear = 0;
        for (int k = 0; k < RimRays; k++)
        {
            double phi = 2.0 * Math.PI * k / RimRays;
            Vec3 start = origin + (up * Math.Cos(phi) + lateral * Math.Sin(phi)) * radius;
            var (rimEnd, rimHits) = Cast(start, forward, dome);
            if (rimHits && slot.IsOpenAt(rimEnd - centre)) clear++;
            rays.Add((start, rimEnd));
        }
        return new BeamAnalysis(origin, end, hits, hits && slot.Contains(end - centre),
            hits && slot.IsOpenAt(end - centre), (double)clear / RimRays, rays);
    }

    /// <summary>Where a ray leaves the dome, and whether that is on the hemisphere rather than the wall or floor.</summary>
    private static (Vec3 End, bool OnHemisphere) Cast(Vec3 o, Vec3 d, DomeConfig dome)
    {
        double r2 = dome.RadiusM * dome.RadiusM;
        Vec3 f = o - new Vec3(0, 0, dome.BaseHeightM);
        double b = Vec3.Dot(f, d);
        Vec3 end = o + d * (-b + Math.Sqrt(Math.Max(0.0, b * b - f.LengthSquared + r2)));
        if (end.Z >= dome.BaseHeightM) return (end, true);
        // Below the spring line the ray meets the cylindrical wall, or the floor first.
        double a2 = d.X * d.X + d.Y * d.Y, b2 = o.X * d.X + o.Y * d.Y;
        double t = a2 > 1e-12 ? (-b2 + Math.Sqrt(Math.Max(0.0, b2 * b2 - a2 * (o.X * o.X + o.Y * o.Y - r2)))) / a2 : double.MaxValue;
        if (d.Z < 0) t = Math.Min(t, -o.Z / d.Z);
        return (o + d * t, false);
    }
}
