/*
 * Draws a scene as a painter's-algorithm wireframe with no depth buffer. Render walks every
 * object's triangles and edges and every label. Each one is moved into camera space, clipped
 * against a near plane, projected to pixels and stored as a Fragment with a camera-space depth.
 * The fragments are then sorted farthest first, and Paint draws them in that order with reused
 * Skia paints and a reused path. Overlaps are settled per whole fragment by that single depth. The
 * fragment list and the scratch arrays are instance state, so one Render must finish before the
 * next begins.
 */
using DomeSim.Core.Configuration;
using DomeSim.Core.Geometry;
using DomeSim.Core.Numerics;
using SkiaSharp;

namespace DomeSim.App.Rendering;

/// <summary>
/// Software, double-sided shaded-wireframe renderer using Skia. Surfaces, edges and labels are
/// projected into fragments, sorted back to front by camera depth and painted antialiased.
/// </summary>
public sealed class WireframeRenderer
{
    /// <summary>Global surface opacity multiplier.</summary>
    public double GlobalSurfaceOpacity { get; set; } = 1.0;

    /// <summary>Global line opacity multiplier.</summary>
    public double GlobalLineOpacity { get; set; } = 1.0;

    /// <summary>Fades surfaces seen face-on so that edge-on surfaces stand out, without changing the model.</summary>
    public double FacingFade { get; set; } = 0.65;

    /// <summary>
    /// Also used to clear the canvas and to colour the halo behind label text.
    /// </summary>
    public SKColor Background { get; set; } = new(16, 20, 26);

    /// <summary>
    /// Counts surface fragments emitted in the latest Render; a triangle clipped into a quad counts
    /// once.
    /// </summary>
    public int LastTriangleCount { get; private set; }
    public int LastEdgeCount { get; private set; }

    public void Render(SKCanvas canvas, Scene scene, Camera camera,
                       int widthPx, int heightPx, double pixelScale)
    {
        canvas.Clear(Background);
        // The canvas is cleared first, so even an empty size shows the background; this return
        // comes before the counters reset, so they keep the previous frame's values.
        if (widthPx <= 0 || heightPx <= 0) { return; }
        _fragments.Clear();
        LastTriangleCount = 0;
        LastEdgeCount = 0;

        // Focal length in pixels from the vertical field of view: a height of 600 and 60° give 300
        // / tan 30° ≈ 519.6, and a point projects to cx + X/Z·focal.
        double focal = heightPx / 2.0 / Math.Tan(Angle.DegToRad(camera.FieldOfViewDeg) / 2.0);
        double cx = widthPx / 2.0;
        double cy = heightPx / 2.0;
        // The near plane grows with camera distance: a distance of 50 gives 0.05, with 0.01 as the
        // floor.
        double near = Math.Max(0.01, camera.Distance * 0.001);
        Vec3 eye = camera.Eye;

        foreach (SceneObject obj in scene.Objects)
        {
            StyleConfig cfg = obj.Style;
            SKColor baseColor = ParseColor(cfg.ColorHex);
            if (cfg.ShowSurface && cfg.SurfaceOpacity > 0.001)
            {
                AddSurface(obj, baseColor, cfg, camera, eye, near, focal, cx, cy);
            }
            if (cfg.ShowWireframe && cfg.LineOpacity > 0.001)
            {
                AddEdges(obj, baseColor, cfg, camera, near, focal, cx, cy, pixelScale);
            }
        }
        AddLabels(scene, camera, near, focal, cx, cy, pixelScale);

        // Farthest first, so nearer fragments paint over them.
        _fragments.Sort(static (a, b) => b.Depth.CompareTo(a.Depth));
        Paint(canvas);
    }

    // ---- per-triangle and per-edge fragment building ---------------------------

    private void AddSurface(SceneObject obj, SKColor baseColor, StyleConfig style, Camera camera,
                            Vec3 eye, double near, double focal, double cx, double cy)
    {
        Mesh mesh = obj.Mesh;
        double opacity = style.SurfaceOpacity * GlobalSurfaceOpacity;
        List<int> tris = mesh.Triangles;
        // Indices are read as triples; one or two leftover indices at the end are ignored.
        for (int i = 0; i + 2 < tris.Count; i += 3)
        {
            Vec3 a = mesh.Vertices[tris[i]], b = mesh.Vertices[tris[i + 1]], c = mesh.Vertices[tris[i + 2]];
            double op = opacity;
            if (FacingFade > 0)
            {
                Vec3 n = Vec3.Cross(b - a, c - a);
                double nl2 = n.LengthSquared;
                // Degenerate triangles skip the fade but are still drawn.
                if (nl2 > 1e-18)
                {
                    Vec3 toEye = (a - eye).Normalized();
                    // The absolute cosine between the unit normal and the view ray makes the fade
                    // two-sided. With FacingFade 0.65, a face-on triangle keeps 35% of its opacity
                    // and an edge-on one keeps all of it.
                    double facing = Math.Abs(Vec3.Dot(n / Math.Sqrt(nl2), toEye));
                    op *= 1.0 - FacingFade * facing;
                }
            }
            // Triangles that fade out entirely are dropped before clipping and projection.
            if (op <= 0.002) { continue; }
            _clipIn[0] = camera.ToCameraSpace(a);
            _clipIn[1] = camera.ToCameraSpace(b);
            _clipIn[2] = camera.ToCameraSpace(c);
            // ClipNear returns fewer than 3 vertices only when the triangle lies wholly in front
            // of the near plane, on the camera's side.
            int clipped = ClipNear(_clipIn, 3, near, _clipOut);
            if (clipped < 3) { continue; }
            SKColor color = baseColor.WithAlpha((byte)Math.Clamp(op * 255.0, 0, 255));
            double depthSum = 0;
            float[] px = _projectedX, py = _projectedY;
            int count = Math.Min(clipped, 4);
            for (int k = 0; k < count; k++)
            {
                Vec3 v = _clipOut[k];
                // Screen y grows downward, so camera Y is subtracted.
                px[k] = (float)(cx + v.X / v.Z * focal);
                py[k] = (float)(cy - v.Y / v.Z * focal);
                depthSum += v.Z;
            }
            // The sort key is the mean camera Z of the clipped vertices.
            depthSum /= count;
            if (count == 3)
            {
                _fragments.Add(new Fragment(FragmentKind.Triangle, (float)depthSum, color, 0f,
                                            px[0], py[0], px[1], py[1], px[2], py[2], 0f, 0f));
            }
            else
            {
                _fragments.Add(new Fragment(FragmentKind.Quad, (float)depthSum, color, 0f,
                                            px[0], py[0], px[1], py[1], px[2], py[2], px[3], py[3]));
            }
            LastTriangleCount++;
        }
    }

    private void AddEdges(SceneObject obj, SKColor baseColor, StyleConfig style, Camera camera,
                          double near, double focal, double cx, double cy, double pixelScale)
    {
        Mesh mesh = obj.Mesh;
        List<int> edges = mesh.Edges;
        SKColor color = baseColor.WithAlpha(
            (byte)Math.Clamp(style.LineOpacity * GlobalLineOpacity * 255.0, 0, 255));
        // Width is scaled to device pixels with a 0.4 px floor: a LineWidth of 1 at 1.5 scale
        // gives 1.5.
        float width = (float)Math.Max(0.4, style.LineWidth * pixelScale);
        // Edges are read as index pairs; an odd trailing index is ignored.
        for (int i = 0; i + 1 < edges.Count; i += 2)
        {
            Vec3 a = camera.ToCameraSpace(mesh.Vertices[edges[i]]);
            Vec3 b = camera.ToCameraSpace(mesh.Vertices[edges[i + 1]]);
            // A segment with both ends in front of the near plane is dropped; a segment crossing
            // it is shortened at the plane.
            if (!ClipSegmentNear(ref a, ref b, near)) { continue; }
            float x0 = (float)(cx + a.X / a.Z * focal);
            float y0 = (float)(cy - a.Y / a.Z * focal);
            float x1 = (float)(cx + b.X / b.Z * focal);
            float y1 = (float)(cy - b.Y / b.Z * focal);
            // Slightly nearer than the midpoint so lines win over coplanar surfaces.
            float midZ = (float)((a.Z + b.Z) * 0.5 * 0.999);
            // For example, a midpoint depth of 10 becomes 9.99, so the line sorts after a surface
            // at depth 10 and paints over it.
            _fragments.Add(new Fragment(FragmentKind.Line, midZ, color, width,
                                        x0, y0, x1, y1, 0f, 0f, 0f, 0f));
            LastEdgeCount++;
        }
    }

    private void AddLabels(Scene scene, Camera camera, double near, double focal,
                           double cx, double cy, double pixelScale)
    {
        foreach (SceneLabel label in scene.Labels)
        {
            StyleConfig cfg = label.Style;
            // Labels reuse the wireframe visibility and line opacity settings of their style.
            if (!cfg.ShowWireframe || cfg.LineOpacity <= 0.001)
            {
                continue;
            }
            Vec3 v = camera.ToCameraSpace(label.Position);
            // A label is culled whole when its anchor is in front of the near plane; it is never
            // partly clipped.
            if (v.Z < near)
            {
                continue;
            }
            SKColor color = ParseColor(cfg.ColorHex).WithAlpha(
                (byte)Math.Clamp(cfg.LineOpacity * GlobalLineOpacity * 255.0, 0, 255));
            float x = (float)(cx + v.X / v.Z * focal);
            float y = (float)(cy - v.Y / v.Z * focal);
            // The font size in pixels travels in the fragment's StrokeWidth field.
            _fragments.Add(new Fragment((float)v.Z, color,
                                        (float)(label.SizeDip * pixelScale), x, y, label.Text));
        }
    }

    /// <summary>Paints the sorted fragments; a quad shares the triangle path plus one vertex.</summary>
    private void Paint(SKCanvas canvas)
    {
        foreach (Fragment f in _fragments)
        {
            if (f.Kind == FragmentKind.Line)
            {
                _stroke.Color = f.Color;
                _stroke.StrokeWidth = f.StrokeWidth;
                canvas.DrawLine(f.X0, f.Y0, f.X1, f.Y1, _stroke);
            }
            else if (f.Kind == FragmentKind.Label)
            {
                PaintLabel(canvas, in f);
            }
            else
            {
                _fill.Color = f.Color;
                // Rewind clears the shared path but keeps its storage for the next fragment.
                _path.Rewind();
                _path.MoveTo(f.X0, f.Y0);
                _path.LineTo(f.X1, f.Y1);
                _path.LineTo(f.X2, f.Y2);
                if (f.Kind == FragmentKind.Quad) { _path.LineTo(f.X3, f.Y3); }
                _path.Close();
                canvas.DrawPath(_path, _fill);
            }
        }
    }

    private void PaintLabel(SKCanvas canvas, in Fragment f)
    {
        if (string.IsNullOrEmpty(f.Text)) { return; }
        _font.Size = f.StrokeWidth;
        SKFontMetrics metrics = _font.Metrics;
        // Skia's Ascent is negative and its Descent positive, so an ascent of -13 and a descent of
        // 3 move the baseline down by 5.
        float y = f.Y0 - (metrics.Ascent + metrics.Descent) / 2f; // vertically centred on (x, y)
        _textHalo.Color = Background.WithAlpha(210);
        // The halo is drawn first in the background colour, with a width of 20% of the font size
        // and at least 2 (2.8 at size 14), so the fill drawn after it stays readable over lines.
        _textHalo.StrokeWidth = Math.Max(2f, f.StrokeWidth * 0.2f);
        canvas.DrawText(f.Text, f.X0, y, SKTextAlign.Center, _font, _textHalo);
        _textFill.Color = f.Color;
        canvas.DrawText(f.Text, f.X0, y, SKTextAlign.Center, _font, _textFill);
    }

    /// <summary>Sutherland-Hodgman against the camera near plane (z = near). Writes clipped
    /// vertices into <paramref name="output"/> and returns the count (0, 3 or 4).</summary>
    private static int ClipNear(Vec3[] input, int count, double near, Vec3[] output)
    {
        int written = 0;
        for (int i = 0; i < count; i++)
        {
            Vec3 p = input[i];
            // The modulo wraps back to the first vertex for the closing edge.
            Vec3 q = input[(i + 1) % count];
            bool pIn = p.Z >= near;
            bool qIn = q.Z >= near;
            // Each inside vertex is kept, and each edge that crosses the plane adds its crossing
            // point. One vertex out gives 4 vertices, and two out give 3; output.Length caps what
            // is written.
            if (pIn && written < output.Length) { output[written++] = p; }
            if (pIn != qIn)
            {
                // pIn differs from qIn here, so q.Z and p.Z differ and the division is defined.
                double t = (near - p.Z) / (q.Z - p.Z);
                if (written < output.Length) { output[written++] = Vec3.Lerp(p, q, t); }
            }
        }
        return written;
    }

    private static bool ClipSegmentNear(ref Vec3 a, ref Vec3 b, double near)
    {
        bool aIn = a.Z >= near;
        bool bIn = b.Z >= near;
        if (aIn && bIn) { return true; }
        if (!aIn && !bIn) { return false; }
        // Exactly one end is inside, so b.Z differs from a.Z; the clipped end moves to where Z
        // equals near.
        double t = (near - a.Z) / (b.Z - a.Z);
        Vec3 cross = Vec3.Lerp(a, b, t);
        if (aIn) { b = cross; } else { a = cross; }
        return true;
    }

    public static SKColor ParseColor(string? hex)
    {
        if (!string.IsNullOrWhiteSpace(hex) && SKColor.TryParse(hex, out var color))
        {
            return color;
        }
        // Null, blank or unparsable input gives this grey.
        return new SKColor(154, 166, 178);
    }

    /// <summary>
    /// Cleared and refilled on every Render, so its capacity carries over between frames.
    /// </summary>
    private readonly List<Fragment> _fragments = new(8192);
    private readonly SKPath _path = new();
    private readonly SKPaint _fill = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _stroke = new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round
    };
    private readonly SKFont _font = new(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 14f, 1f, 0f);
    private readonly SKPaint _textFill = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _textHalo = new()
    {
        IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeJoin = SKStrokeJoin.Round
    };
    /// <summary>
    /// Scratch buffers reused for every triangle, so clipping and projection allocate nothing per
    /// triangle.
    /// </summary>
    private readonly Vec3[] _clipIn = new Vec3[8];
    private readonly Vec3[] _clipOut = new Vec3[8];
    private readonly float[] _projectedX = new float[4];
    private readonly float[] _projectedY = new float[4];

    /// <summary>
    /// One layout serves every kind: StrokeWidth is the line width or the label font size, X2 to Y3
    /// hold the extra triangle or quad vertices, and Text is set only for labels.
    /// </summary>
    private readonly struct Fragment
    {
        public readonly FragmentKind Kind;
        public readonly float Depth;
        public readonly SKColor Color;
        public readonly float StrokeWidth;
        public readonly float X0;
        public readonly float Y0;
        public readonly float X1;
        public readonly float Y1;
        public readonly float X2;
        public readonly float Y2;
        public readonly float X3;
        public readonly float Y3;
        public readonly string? Text;

        public Fragment(FragmentKind kind, float depth, SKColor color, float strokeWidth,
                        float x0, float y0, float x1, float y1,
                        float x2, float y2, float x3, float y3)
        {
            Kind = kind;
            Depth = depth;
            Color = color;
            StrokeWidth = strokeWidth;
            X0 = x0;
            Y0 = y0;
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
            X3 = x3;
            Y3 = y3;
            Text = null;
        }

        public Fragment(float depth, SKColor color, float sizePx, float x, float y, string? text)
        {
            Kind = FragmentKind.Label;
            Depth = depth;
            Color = color;
            StrokeWidth = sizePx;
            X0 = x;
            Y0 = y;
            X1 = 0f;
            Y1 = 0f;
            X2 = 0f;
            Y2 = 0f;
            X3 = 0f;
            Y3 = 0f;
            Text = text;
        }
    }

    private enum FragmentKind : byte
    {
        Triangle = 0,
        Quad = 1,
        Line = 2,
        Label = 3,
    }
}
