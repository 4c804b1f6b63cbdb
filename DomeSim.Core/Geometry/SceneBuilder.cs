using DomeSim.Core.Configuration;
using DomeSim.Core.Kinematics;
using DomeSim.Core.Numerics;

namespace DomeSim.Core.Geometry;

/// <summary>Turns a solution into low-polygon meshes, each in the style of the part it shows.</summary>
public static class SceneBuilder
{
    private const int Segments = 36, Rings = 9;

    /// <summary>A radius around the mid-wall focus that holds the whole dome.</summary>
    public static double SceneRadius(ObservatoryConfig config) => config.Dome.RadiusM + 0.55 * config.Dome.BaseHeightM;

    public static Scene Build(ObservatorySolution solution)
    {
        var scene = new Scene();
        DomeConfig dome = solution.Config.Dome;
        DomeSlot slot = solution.Slot;
        double r = dome.RadiusM;
        var centre = new Vec3(0, 0, dome.BaseHeightM);
        Mesh wall = Add(scene, dome.Style), shell = Add(scene, dome.Style), shutter = Add(scene, dome.Style);

        for (int i = 0; i < Segments; i++)
        {
            // The shell turns with the slot so that its cells line up with it.
            double az0 = slot.AzimuthDeg + 360.0 * i / Segments, az1 = slot.AzimuthDeg + 360.0 * (i + 1) / Segments;
            Vec3 w0 = MountKinematics.Direction(0, az0) * r, w1 = MountKinematics.Direction(0, az1) * r;
            Quad(wall, w0, w1, w1 + centre, w0 + centre);
            for (int k = 0; k < Rings; k++)
            {
                double alt0 = 90.0 * k / Rings, alt1 = 90.0 * (k + 1) / Rings;
                Vec3 mid = MountKinematics.Direction((alt0 + alt1) / 2, (az0 + az1) / 2) * r;
                // The open part of the slot is left open; the closed part is the shutter.
                if (slot.IsOpenAt(mid)) continue;
                Quad(slot.Contains(mid) ? shutter : shell,
                    centre + MountKinematics.Direction(alt0, az0) * r, centre + MountKinematics.Direction(alt0, az1) * r,
                    centre + MountKinematics.Direction(alt1, az1) * r, centre + MountKinematics.Direction(alt1, az0) * r);
            }
        }

        // The slot's exact outline, and the shutter edge across it.
        double half = slot.HalfWidthM;
        for (double a = slot.StartDeg; a < slot.EndDeg; a += 5.0)
        {
            double b = Math.Min(a + 5.0, slot.EndDeg);
            Line(shell, centre + slot.PointOnDome(r, -half, a), centre + slot.PointOnDome(r, -half, b));
            Line(shell, centre + slot.PointOnDome(r, half, a), centre + slot.PointOnDome(r, half, b));
        }
        foreach (double a in new[] { slot.StartDeg, slot.EndDeg, slot.OpenFromDeg, slot.OpenToDeg })
            Line(shutter, centre + slot.PointOnDome(r, -half, a), centre + slot.PointOnDome(r, half, a));

        MountPose pose = solution.Pose;
        MountConfig mount = solution.Config.Mount;
        Mesh mountMesh = Add(scene, mount.Style);
        Tube(mountMesh, pose.PierBase, pose.PierTop, 0.1, 8);
        Line(mountMesh, pose.PierTop, pose.AxisPoint);
        Vec3 polarHalf = pose.PrimaryAxis * (mount.PolarAxisLengthM / 2.0);
        Tube(mountMesh, pose.AxisPoint - polarHalf, pose.AxisPoint + polarHalf, 0.05, 8);
        Line(mountMesh, pose.AxisPoint - pose.SecondaryAxis * mount.AxisOffsetM, pose.OpticOrigin);

        foreach (OpticAperture optic in solution.Apertures)
        {
            Mesh tube = Add(scene, optic.Optic.Style);
            Tube(tube, optic.Back, optic.Front, optic.Optic.MaxDiameterMm / 2000.0, 12);
            Line(tube, optic.Analysis.Origin, optic.Analysis.End);
            var rays = optic.Analysis.RimRays;
            for (int k = 0; k < rays.Count; k += 4) Line(tube, rays[k].Start, rays[k].End);
        }

        string[] names = { "N", "E", "S", "W" };
        for (int i = 0; i < 4; i++)
            scene.Labels.Add(new SceneLabel(MountKinematics.Direction(0, 90.0 * i) * (r + 0.3), names[i], dome.Style, 14.0));
        return scene;
    }

    private static Mesh Add(Scene scene, StyleConfig style)
    {
        var mesh = new Mesh();
        scene.Objects.Add(new SceneObject(mesh, style));
        return mesh;
    }

    private static int Vertex(Mesh mesh, Vec3 p)
    {
        mesh.Vertices.Add(p);
        return mesh.Vertices.Count - 1;
    }

    private static void Line(Mesh mesh, Vec3 a, Vec3 b) => mesh.Edges.AddRange(new[] { Vertex(mesh, a), Vertex(mesh, b) });

    /// <summary>Two triangles, with the edges a-b and a-d so that a grid draws each line once.</summary>
    private static void Quad(Mesh mesh, Vec3 a, Vec3 b, Vec3 c, Vec3 d)
    {
        int ia = Vertex(mesh, a), ib = Vertex(mesh, b), ic = Vertex(mesh, c), id = Vertex(mesh, d);
        mesh.Triangles.AddRange(new[] { ia, ib, ic, ia, ic, id });
        mesh.Edges.AddRange(new[] { ia, ib, ia, id });
    }

    /// <summary>A closed-side cylinder from one point to another.</summary>
    private static void Tube(Mesh mesh, Vec3 from, Vec3 to, double radius, int segments)
    {
        Vec3 axis = (to - from).Normalized();
        Vec3 u = Vec3.Cross(axis, Math.Abs(axis.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(1, 0, 0)).Normalized();
        Vec3 v = Vec3.Cross(axis, u);
        for (int i = 0; i < segments; i++)
        {
            double p0 = 2.0 * Math.PI * i / segments, p1 = 2.0 * Math.PI * (i + 1) / segments;
            Vec3 o0 = (u * Math.Cos(p0) + v * Math.Sin(p0)) * radius, o1 = (u * Math.Cos(p1) + v * Math.Sin(p1)) * radius;
            Quad(mesh, from + o0, from + o1, to + o1, to + o0);
            Line(mesh, to + o0, to + o1);
        }
    }
}
