/*
 * Tests rendering and the camera. The default observatory, solved for a pointing, is built into a
 * scene and drawn by the wireframe renderer, and enough pixels must differ from the background.
 * The camera's transform to camera space is also checked, with depth along Z, X to the right and Y
 * up.
 */
using DomeSim.App.Rendering;
using DomeSim.Core.Configuration;
using DomeSim.Core.Geometry;
using DomeSim.Core.Kinematics;
using DomeSim.Core.Numerics;
using SkiaSharp;

namespace DomeSim.Tests;

public class GeometryTests
{
    [Fact]
    public void DefaultSceneRendersFromIsometricView()
    {
        var config = ObservatoryConfig.CreateDefault();
        var state = new ObservatoryState();
        state.SetHorizon(50.0, 180.0, config.Site.LatitudeDeg);
        Scene scene = SceneBuilder.Build(ObservatorySolver.Solve(config, state));
        var camera = new Camera { AzimuthDeg = 200.0, ElevationDeg = 22.0 };
        camera.Frame(new Vec3(0, 0, config.Dome.BaseHeightM * 0.55), SceneBuilder.SceneRadius(config));
        var renderer = new WireframeRenderer();
        using var bitmap = new SKBitmap(320, 240);
        using (var canvas = new SKCanvas(bitmap)) renderer.Render(canvas, scene, camera, 320, 240, 1.0);

        Assert.True(renderer.LastTriangleCount > 0);
        Assert.True(renderer.LastEdgeCount > 0);
        int drawn = 0;
        // Sampling every fourth pixel tests 80 × 60 = 4800 points, and more than 100 of them must
        // show something drawn.
        for (int y = 0; y < 240; y += 4)
            for (int x = 0; x < 320; x += 4)
                if (bitmap.GetPixel(x, y) != renderer.Background) drawn++;
        Assert.True(drawn > 100);
    }

    [Fact]
    public void CameraSpaceDepthIsPositiveInFront()
    {
        // An azimuth of 90 puts the eye east of the framed point, looking west toward it.
        var camera = new Camera { AzimuthDeg = 90.0, ElevationDeg = 0.0 };
        camera.Frame(new Vec3(0, 0, 1), 2.0);
        // The framed centre lies straight ahead, so it has positive depth and no sideways offset.
        Vec3 front = camera.ToCameraSpace(new Vec3(0, 0, 1));
        Assert.True(front.Z > 0);
        Assert.Equal(0.0, front.X, 9);
        // A point one unit further east than the eye is behind the camera, so its depth is
        // negative.
        Assert.True(camera.ToCameraSpace(camera.Eye + new Vec3(1, 0, 0)).Z < 0);
        // Looking west from the east, north is on the right and up is up.
        Assert.True(camera.ToCameraSpace(new Vec3(0, 1, 1)).X > 0);
        Assert.True(camera.ToCameraSpace(new Vec3(0, 0, 2)).Y > 0);
    }
}
