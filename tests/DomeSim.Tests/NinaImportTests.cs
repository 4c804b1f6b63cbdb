using DomeSim.Core.Configuration;
using DomeSim.Stubs.NinaAdvancedApi;

namespace DomeSim.Tests;

public class NinaImportTests
{
    private static async Task<(IReadOnlyList<string>, ObservatoryConfig)> ImportAsync(string profilePath)
    {
        int port = AlpacaTests.FreePort();
        using var stub = new NinaApiStub(port, profilePath);
        var config = ObservatoryConfig.CreateDefault();
        var settings = await NinaAdvancedApiClient.FetchAsync("127.0.0.1", port);
        return (NinaImportMapper.Apply(config, settings), config);
    }

    [Fact]
    public async Task SampleProfileSetsFieldsAndNamesThem()
    {
        var (names, config) = await ImportAsync(Path.Combine(AppContext.BaseDirectory, "profile.json"));
        Assert.Equal(new[] { "dome radius", "mount east offset", "mount north offset", "mount axis height",
            "axis offset", "lateral offset", "telescope name", "aperture" }, names);
        Assert.Equal(1.6, config.Dome.RadiusM, 9);
        Assert.Equal(-0.08, config.Mount.OffsetNorthM, 9);
        // The imported axis height is given relative to the dome base, so it is checked as the
        // base height plus 0.15 m.
        Assert.Equal(config.Dome.BaseHeightM + 0.15, config.MountAxisHeightM, 9);
        Assert.Equal(0.24, config.Mount.AxisOffsetM, 9);
        Assert.Equal(30.0, config.Optics[0].OffsetLateralMm);
        Assert.Equal("Stand-in 8 inch SCT", config.Optics[0].Name);
        Assert.Equal(203.2, config.Optics[0].ApertureMm, 9);
    }

    [Fact]
    public async Task ProfileWithoutSettingsChangesNothing()
    {
        string path = Path.GetTempFileName();
        // A dome radius of 0 counts as not set: no field is named and the default radius stays.
        File.WriteAllText(path, "{ \"Name\": \"Empty\", \"DomeSettings\": { \"DomeRadius_mm\": 0 } }");
        var (names, config) = await ImportAsync(path);
        Assert.Empty(names);
        Assert.Equal(ObservatoryConfig.CreateDefault().Dome.RadiusM, config.Dome.RadiusM);
    }

    [Fact]
    public async Task UnsuccessfulReplyThrowsWithItsText()
    {
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => ImportAsync("/nonexistent/profile.json"));
        Assert.StartsWith("Could not read the active profile", e.Message);
    }
}
