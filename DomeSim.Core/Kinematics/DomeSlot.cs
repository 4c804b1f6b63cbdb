using DomeSim.Core.Configuration;
using DomeSim.Core.Numerics;

namespace DomeSim.Core.Kinematics;

/// <summary>
/// The shutter slot: a parallel-sided band centred on the vertical plane at <see cref="AzimuthDeg"/>,
/// from <see cref="StartDeg"/> to <see cref="EndDeg"/> seen from the dome centre (0 at the horizon on
/// the slot side, 90 at the zenith), and the part of it that is open. Points are relative to the dome centre.
/// </summary>
public sealed record DomeSlot(
    double AzimuthDeg, double HalfWidthM, double StartDeg, double EndDeg, double OpenFromDeg, double OpenToDeg, bool IsFullyClosed)
{
    /// <summary>The slot as the dome and its state give it.</summary>
    public static DomeSlot From(DomeConfig dome, ObservatoryState state)
    {
        double from = dome.ShutterStartDeg, to = dome.ShutterEndDeg;
        bool closed = state.ShutterState is ShutterState.Closed or ShutterState.Error;
        if (!closed && state.DomeCanSetAltitude)
        {
            if (dome.OpenDirection == ShutterOpenDirection.Upward) to = state.DomeShutterAltitudeDeg;
            else from = state.DomeShutterAltitudeDeg;
        }
        return new DomeSlot(Angle.Normalize360(state.DomeAzimuthDeg), dome.ShutterWidthM / 2.0,
            dome.ShutterStartDeg, dome.ShutterEndDeg, from, to, closed);
    }

    private Vec3 Along => MountKinematics.Direction(0.0, AzimuthDeg);
    private Vec3 Across => MountKinematics.Direction(0.0, AzimuthDeg + 90.0);

    /// <summary>Whether the point lies within the slot, open or not.</summary>
    public bool Contains(Vec3 p) => Within(p, StartDeg, EndDeg);

    /// <summary>Whether the point lies within the open part of the slot.</summary>
    public bool IsOpenAt(Vec3 p) => !IsFullyClosed && Within(p, OpenFromDeg, OpenToDeg);

    private bool Within(Vec3 p, double fromDeg, double toDeg)
    {
        double along = Angle.RadToDeg(Math.Atan2(p.Z, Vec3.Dot(p, Along)));
        // Below the far horizon atan2 wraps to -180; such points count as beyond the zenith.
        if (along < -90.0) along += 360.0;
        return Math.Abs(Vec3.Dot(p, Across)) <= HalfWidthM && along >= fromDeg && along <= toDeg;
    }

    /// <summary>The point on a dome of <paramref name="radius"/> at a distance across the slot's plane and an angle along it.</summary>
    public Vec3 PointOnDome(double radius, double acrossM, double alongDeg)
    {
        double inPlane = Math.Sqrt(Math.Max(0.0, radius * radius - acrossM * acrossM));
        double a = Angle.DegToRad(alongDeg);
        return Across * acrossM + (Along * Math.Cos(a) + new Vec3(0, 0, Math.Sin(a))) * inPlane;
    }
}
