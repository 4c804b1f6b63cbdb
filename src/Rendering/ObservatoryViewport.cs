/*
 * A WPF element that shows a scene drawn by the Skia wireframe renderer. OnRender makes sure a
 * WriteableBitmap matches the element's size in device pixels at the current DPI. The renderer
 * then draws straight into that bitmap's back buffer through an SKSurface, and the bitmap is drawn
 * back over the element's bounds. Mouse drags orbit or pan the Camera, and the wheel zooms it.
 * Each input handler invalidates the visual, so the next OnRender redraws the frame.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DomeSim.Core.Geometry;
using SkiaSharp;
using Input = System.Windows.Input;

namespace DomeSim.App.Rendering;

/// <summary>
/// The 3D viewport. Renders the Skia wireframe into a WriteableBitmap that is drawn in OnRender
/// at the display's DPI, and handles orbit, pan and zoom with the mouse.
/// </summary>
public sealed class ObservatoryViewport : FrameworkElement
{
    public Camera Camera { get; } = new();
    public WireframeRenderer Renderer { get; } = new();

    /// <summary>Supplies the scene to draw each frame; set by the shell.</summary>
    public Func<Scene>? SceneSource { get; set; }

    /// <summary>The most recent frame time in milliseconds, for the status bar.</summary>
    public double LastFrameMs { get; private set; }

    public event EventHandler? Rendered;

    public ObservatoryViewport()
    {
        // Without this, the Focus() call in OnMouseDown could not take keyboard focus.
        Focusable = true;
        ClipToBounds = true; // Skia content must not draw over the ribbon / property grid
    }

    public void Invalidate() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        EnsureBitmap();
        // EnsureBitmap leaves the bitmap null until the element is at least 1 DIP in each
        // dimension, so nothing is drawn before layout.
        if (_bitmap is null) { return; }
        DrawScene();
        // The bitmap's DPI is 96 times the scale, so its DIP size equals ActualWidth by
        // ActualHeight and it lands one bitmap pixel per device pixel.
        dc.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    private void EnsureBitmap()
    {
        if (ActualWidth < 1 || ActualHeight < 1) { return; }
        var dpi = VisualTreeHelper.GetDpi(this);
        _dpiScale = dpi.DpiScaleX;
        // For example, an 800 DIP width at 150% scaling gives 1200 pixels; Math.Max keeps tiny
        // sizes from rounding to zero.
        int w = Math.Max(1, (int)Math.Round(ActualWidth * dpi.DpiScaleX));
        int h = Math.Max(1, (int)Math.Round(ActualHeight * dpi.DpiScaleY));
        // The bitmap is reused while the pixel size is unchanged, so only a resize or a DPI change
        // allocates a new one; _dpiScale is still refreshed above.
        if (_bitmap is not null && w == _pixelWidth && h == _pixelHeight) { return; }
        _pixelWidth = w;
        _pixelHeight = h;
        _bitmap = new WriteableBitmap(w, h, 96.0 * dpi.DpiScaleX, 96.0 * dpi.DpiScaleY,
            System.Windows.Media.PixelFormats.Pbgra32, null);
    }

    private void DrawScene()
    {
        if (_bitmap is null) { return; }
        var scene = SceneSource?.Invoke();
        // SceneSource has already run, so LastFrameMs leaves out the time spent building the
        // scene.
        _frameTimer.Restart();
        _bitmap.Lock();
        try
        {
            // The surface writes into the locked back buffer itself; Bgra8888 premultiplied
            // matches Pbgra32 byte for byte, so nothing is copied.
            using var surface = SKSurface.Create(
                new SKImageInfo(_pixelWidth, _pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul),
                _bitmap.BackBuffer, _bitmap.BackBufferStride);
            // If no surface is created, the finally block still unlocks and raises Rendered, but
            // no dirty rect is added.
            if (surface is null) { return; }
            if (scene is null) { surface.Canvas.Clear(Renderer.Background); }
            else { Renderer.Render(surface.Canvas, scene, Camera, _pixelWidth, _pixelHeight, _dpiScale); }
            // Flushing before AddDirtyRect and Unlock puts Skia's drawing into the buffer before
            // WPF reads it.
            surface.Canvas.Flush();
            _bitmap.AddDirtyRect(new Int32Rect(0, 0, _pixelWidth, _pixelHeight));
        }
        finally
        {
            _bitmap.Unlock();
            _frameTimer.Stop();
            LastFrameMs = _frameTimer.Elapsed.TotalMilliseconds;
            // Raised on every draw attempt, after LastFrameMs is updated.
            Rendered?.Invoke(this, EventArgs.Empty);
        }
    }

    // ---- pointer input -------------------------------------------------------

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // Forces OnRender, where EnsureBitmap reallocates the bitmap at the new size.
        InvalidateVisual();
    }

    protected override void OnMouseDown(Input.MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        _lastMouse = e.GetPosition(this);
        // Any button starts a drag; the button kept here decides pan versus orbit in OnMouseMove.
        _dragButton = e.ChangedButton;
        // Capture keeps move and release events arriving while the pointer is outside the element.
        CaptureMouse();
    }

    protected override void OnMouseMove(Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragButton is null) { return; }
        var p = e.GetPosition(this);
        double dx = p.X - _lastMouse.X;
        double dy = p.Y - _lastMouse.Y;
        _lastMouse = p;
        // Right or middle drags pan, and so does any drag with Shift held; a plain left drag
        // orbits.
        bool panning = _dragButton is Input.MouseButton.Right or Input.MouseButton.Middle ||
                       (Input.Keyboard.Modifiers & Input.ModifierKeys.Shift) != 0;
        if (panning) { Camera.Pan(dx, dy, ActualHeight); }
        else { Camera.Orbit(dx, -dy, 0.35); }
        InvalidateVisual();
    }

    protected override void OnMouseUp(Input.MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        // Releasing any button ends the drag, even if a different button started it.
        _dragButton = null;
        ReleaseMouseCapture();
    }

    protected override void OnMouseWheel(Input.MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // One standard wheel notch (Delta 120) passes 1.0 and two notches pass 2.0; finer wheels
        // pass fractions.
        Camera.Zoom(e.Delta / 120.0);
        InvalidateVisual();
    }

    private WriteableBitmap? _bitmap;
    private int _pixelWidth;
    private int _pixelHeight;
    private Point _lastMouse;
    private Input.MouseButton? _dragButton;
    /// <summary>
    /// The horizontal DPI scale handed to the renderer for line widths and label sizes; it is 1
    /// until the first EnsureBitmap.
    /// </summary>
    private double _dpiScale = 1.0;
    private readonly Stopwatch _frameTimer = new();
}
