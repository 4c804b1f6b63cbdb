namespace DomeSim.Core.Configuration;

/// <summary>Applies the values imported from N.I.N.A. to a configuration.</summary>
public static class NinaImportMapper
{
    /// <summary>Sets each field the settings hold and returns a readable name for each, in order.</summary>
    public static IReadOnlyList<string> Apply(ObservatoryConfig config, NinaDomeAndTelescopeSettings settings)
    {
        var set = new List<string>();
        void Take<T>(T? value, Action<T> apply, string name) where T : struct
        {
            if (value is not { } v) return;
            apply(v);
            set.Add(name);
        }

        // A zero radius is what N.I.N.A. holds when no dome was set up.
        Take(settings.DomeRadiusMm is > 0 ? settings.DomeRadiusMm : null, v => config.Dome.RadiusM = v / 1000.0, "dome radius");
        Take(settings.ScopePositionEastWestMm, v => config.Mount.OffsetEastM = v / 1000.0, "mount east offset");
        Take(settings.ScopePositionNorthSouthMm, v => config.Mount.OffsetNorthM = v / 1000.0, "mount north offset");
        // N.I.N.A. measures the axes' height from the dome centre, this app from the floor.
        Take(settings.ScopePositionUpDownMm, v => config.MountAxisHeightM = config.Dome.BaseHeightM + v / 1000.0, "mount axis height");
        Take(settings.GemAxisMm, v => config.Mount.AxisOffsetM = v / 1000.0, "axis offset");

        OpticConfig? main = config.Optics.FirstOrDefault(o => o.ParentId is null);
        if (main is null) return set;
        Take(settings.LateralAxisMm, v => main.OffsetLateralMm = v, "lateral offset");
        if (settings.TelescopeName is { Length: > 0 } name)
        {
            main.Name = name;
            set.Add("telescope name");
        }
        bool hasAperture = settings is { FocalLengthMm: > 0, FocalRatio: > 0 };
        Take(hasAperture ? settings.FocalLengthMm / settings.FocalRatio : null, v => main.ApertureMm = v, "aperture");
        return set;
    }
}
