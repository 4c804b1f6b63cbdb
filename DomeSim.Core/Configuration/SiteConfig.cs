namespace DomeSim.Core.Configuration;

/// <summary>Where the observatory stands.</summary>
public sealed class SiteConfig : ObservableObject
{
    private double _latitudeDeg = 48.0;
    private double _longitudeDeg = 11.0;

    /// <summary>Geographic latitude, north positive.</summary>
    public double LatitudeDeg { get => _latitudeDeg; set => Set(ref _latitudeDeg, value); }

    /// <summary>Geographic longitude, east positive.</summary>
    public double LongitudeDeg { get => _longitudeDeg; set => Set(ref _longitudeDeg, value); }
}
