namespace DomeSim.Core.Configuration;

/// <summary>How one part of the model is drawn.</summary>
public sealed class StyleConfig : ObservableObject
{
    private string _colorHex = "#C8D8E6";
    private bool _showSurface = true;
    private double _surfaceOpacity = 0.2;
    private bool _showWireframe = true;
    private double _lineOpacity = 0.8;
    private double _lineWidth = 1.0;

    /// <summary>Colour as #RRGGBB.</summary>
    public string ColorHex { get => _colorHex; set => Set(ref _colorHex, value); }
    public bool ShowSurface { get => _showSurface; set => Set(ref _showSurface, value); }
    public double SurfaceOpacity { get => _surfaceOpacity; set => Set(ref _surfaceOpacity, value); }
    public bool ShowWireframe { get => _showWireframe; set => Set(ref _showWireframe, value); }
    public double LineOpacity { get => _lineOpacity; set => Set(ref _lineOpacity, value); }

    /// <summary>Line width in device-independent pixels.</summary>
    public double LineWidth { get => _lineWidth; set => Set(ref _lineWidth, value); }
}
