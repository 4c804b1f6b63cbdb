/*
 * Tests the observatory solver. Each test solves a default configuration for a pointing and a dome
 * state and checks the result: beam clearance against the slot and shutter, which pier side the
 * optic is on, pier height, the dome azimuth error, and the required azimuth when there are
 * several optics. Most tests start from a pointing at altitude 60° and azimuth 150°, with the dome
 * turned to exactly the azimuth the solver asks for.
 */
using DomeSim.Core.Configuration;
using DomeSim.Core.Kinematics;
using DomeSim.Core.Numerics;

namespace DomeSim.Tests;

public class SolverTests
{
    private static (ObservatoryConfig, ObservatoryState) PointingHigh()
    {
        var config = ObservatoryConfig.CreateDefault();
        var state = new ObservatoryState();
        state.SetHorizon(60.0, 150.0, config.Site.LatitudeDeg);
        // Solving once to read the required azimuth and writing it back gives a state whose
        // azimuth error is 0.
        state.DomeAzimuthDeg = ObservatorySolver.Solve(config, state).RequiredDomeAzimuthDeg;
        return (config, state);
    }

    [Fact]
    public void DomeAtRequiredAzimuthWithShutterOpenIsClear()
    {
        var (config, state) = PointingHigh();
        var solution = ObservatorySolver.Solve(config, state);
        Assert.True(solution.AllBeamsClear);
        Assert.Equal(BeamClearance.Clear, Assert.Single(solution.Apertures).Clearance);
        Assert.Empty(solution.ObstructedOptics);
        Assert.Equal(0.0, solution.DomeAzimuthErrorDeg, 6);

        // Closing the shutter leaves the beam inside the slot's outline but obstructed, so slot
        // geometry and shutter state are judged separately.
        state.ShutterState = ShutterState.Closed;
        solution = ObservatorySolver.Solve(config, state);
        Assert.True(solution.Slot.IsFullyClosed);
        Assert.False(solution.AllBeamsClear);
        Assert.Equal(BeamClearance.Obstructed, solution.Apertures[0].Clearance);
        Assert.True(solution.Apertures[0].Analysis.InsideSlot);
    }

    [Fact]
    public void DomeTurnedAwayHitsDomeOutsideSlot()
    {
        var (config, state) = PointingHigh();
        // A quarter turn moves the slot well away from the beam, which then hits the dome wall
        // with no clear rim at all.
        state.DomeAzimuthDeg += 90.0;
        var analysis = ObservatorySolver.Solve(config, state).Apertures[0].Analysis;
        Assert.True(analysis.Hits);
        Assert.False(analysis.InsideSlot);
        Assert.Equal(0.0, analysis.ClearRimFraction);
    }

    [Fact]
    public void SlotEdgeAcrossApertureClips()
    {
        var (config, state) = PointingHigh();
        double required = state.DomeAzimuthDeg;
        OpticAperture? clipped = null;
        // The dome is stepped away from the required azimuth in 0.5° steps, up to 80 steps, and
        // the loop stops at the first clipped result. That puts a slot edge across the aperture,
        // so part of the rim must be clear and part blocked.
        for (double offset = 0.0; offset < 40.0 && clipped is null; offset += 0.5)
        {
            state.DomeAzimuthDeg = required + offset;
            var aperture = ObservatorySolver.Solve(config, state).Apertures[0];
            if (aperture.Clearance == BeamClearance.Clipped) clipped = aperture;
        }
        Assert.NotNull(clipped);
        Assert.InRange(clipped.Analysis.ClearRimFraction, 0.01, 0.99);
    }

    [Fact]
    public void ShutterEdgeLimitsOpenPart()
    {
        var (config, state) = PointingHigh();
        state.DomeCanSetAltitude = true;
        // With the shutter altitude set to 30°, a beam at 60° altitude lies in the slot but
        // outside its open part under the default opening direction. With a downward opening the
        // same altitude covers it, so the altitude is read according to the opening direction.
        state.DomeShutterAltitudeDeg = 30.0;
        var analysis = ObservatorySolver.Solve(config, state).Apertures[0].Analysis;
        Assert.True(analysis.InsideSlot);
        Assert.False(analysis.InsideOpenAperture);
        config.Dome.OpenDirection = ShutterOpenDirection.Downward;
        Assert.True(ObservatorySolver.Solve(config, state).Apertures[0].Analysis.InsideOpenAperture);
    }

    [Fact]
    public void GermanMountOpticChangesSideWithPierSide()
    {
        var config = ObservatoryConfig.CreateDefault();
        var state = new ObservatoryState();
        // On the meridian the secondary axis is horizontal, east-west.
        state.SetEquatorial(AstroMath.RightAscensionHours(state.SiderealTimeHours, 0.0), 10.0, config.Site.LatitudeDeg);
        // With the hour angle 0, forcing each pier side puts the optic's front on opposite sides
        // of X. The solver's pose reports the side that was set.
        state.PierSide = PierSide.East;
        var east = ObservatorySolver.Solve(config, state);
        state.PierSide = PierSide.West;
        var west = ObservatorySolver.Solve(config, state);
        Assert.True(east.Apertures[0].Front.X > 0.1);
        Assert.True(west.Apertures[0].Front.X < -0.1);
        Assert.Equal(PierSide.West, west.Pose.PierSide);
        // Unknown follows the hour angle: west of the meridian is the east side.
        state.PierSide = PierSide.Unknown;
        // The right ascension stays the same, so one more sidereal hour makes the hour angle +1 h,
        // and Unknown resolves to East.
        state.SiderealTimeHours += 1.0;
        Assert.Equal(PierSide.East, ObservatorySolver.Solve(config, state).Pose.PierSide);
    }

    [Fact]
    public void PierHeightNeverBelowZero()
    {
        var config = ObservatoryConfig.CreateDefault();
        // An axis height of 0.3 m is below the mount head's height, so the pier is clamped to 0
        // and the axis point ends up above 0.3 m instead.
        config.MountAxisHeightM = 0.3;
        var pose = ObservatorySolver.Solve(config, new ObservatoryState()).Pose;
        Assert.Equal(0.0, pose.PierHeightM);
        Assert.True(pose.AxisPoint.Z > 0.3);
        config.MountAxisHeightM = 2.0;
        // 0.25 + 0.3 × sin 48° ≈ 0.473 m, so a 2.0 m axis height leaves a pier of about 1.527 m.
        double head = 0.25 + 0.3 * Math.Sin(Angle.DegToRad(48.0));
        Assert.Equal(2.0 - head, ObservatorySolver.Solve(config, new ObservatoryState()).Pose.PierHeightM, 9);
    }

    [Fact]
    public void ErrorWrapsAcrossNorth()
    {
        var config = ObservatoryConfig.CreateDefault();
        var state = new ObservatoryState();
        state.SetHorizon(40.0, 2.0, config.Site.LatitudeDeg);
        double required = ObservatorySolver.Solve(config, state).RequiredDomeAzimuthDeg;
        // A required azimuth near 2° gives about 352° after normalising. The error must come out
        // as -10°, not 350°, so it is the signed shortest difference.
        state.DomeAzimuthDeg = Angle.Normalize360(required - 10.0);
        Assert.Equal(-10.0, ObservatorySolver.Solve(config, state).DomeAzimuthErrorDeg, 6);
    }

    [Fact]
    public void RequiredAzimuthIsMiddleOfOpticsAcrossNorth()
    {
        var config = ObservatoryConfig.CreateDefault();
        // With no axis offset, the two optics 300 mm above and below the axis ask for azimuths on
        // either side of north when pointing due north.
        config.Mount.AxisOffsetM = 0.0;
        config.Optics[0].OffsetVerticalMm = -300.0;
        var side = config.Optics[0].Clone();
        side.OffsetVerticalMm = 300.0;
        config.Optics.Add(side);
        var state = new ObservatoryState();
        state.SetHorizon(30.0, 0.0, config.Site.LatitudeDeg);
        var solution = ObservatorySolver.Solve(config, state);
        Assert.InRange(solution.RequiredAzimuthSpreadDeg, 5.0, 90.0);
        // The required azimuth must be the middle of the two, near 0°, even though they lie across
        // north. A plain average of something like 358° and 2° would give 180°.
        Assert.Equal(0.0, Angle.Normalize180(solution.RequiredDomeAzimuthDeg), 6);
    }
}
