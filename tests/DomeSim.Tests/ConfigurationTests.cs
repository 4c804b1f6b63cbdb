/*
 * Tests saving and loading of the observatory and device settings files. It covers a full round
 * trip, broken or missing files, change notification on nested edits, copying into existing
 * instances, and endpoint matching.
 */
using DomeSim.Core.Configuration;

namespace DomeSim.Tests;

public class ConfigurationTests
{
    /// <summary>
    /// Each call gives a path inside a new directory named by a GUID, so tests never share files.
    /// The directory itself is not created here.
    /// </summary>
    private static string TempFile() => Path.Combine(Path.GetTempPath(), "domesim-" + Guid.NewGuid().ToString("N"), "f.json");

    [Fact]
    public void SavedConfigurationLoadsBackWhole()
    {
        var config = ObservatoryConfig.CreateDefault();
        config.Dome.OpenDirection = ShutterOpenDirection.Downward;
        config.Mount.Type = MountType.Fork;
        config.MountAxisHeightM = 1.7;
        var second = config.Optics[0].Clone();
        second.ParentId = config.Optics[0].Id;
        second.Style.ColorHex = "#FF5C7A";
        config.Optics.Add(second);
        string path = TempFile();

        config.Save(path);
        var loaded = ObservatoryConfig.Load(path);

        // The reloaded configuration, saved again, must produce the same text as the first file,
        // so nothing is lost or changed by one save and load.
        Assert.Equal(File.ReadAllText(path), Json(loaded));
        Assert.Equal(2, loaded.Optics.Count);
        Assert.Equal(config.Optics[0].Id, loaded.Optics[1].ParentId);
        Assert.Equal("#FF5C7A", loaded.Optics[1].Style.ColorHex);
        Assert.Equal(MountType.Fork, loaded.Mount.Type);
        // Clone gives the copy its own Id, which is why the second optic can name the first as its
        // parent.
        Assert.NotEqual(config.Optics[0].Id, second.Id);
    }

    private static string Json(ObservatoryConfig config)
    {
        string path = TempFile();
        config.Save(path);
        return File.ReadAllText(path);
    }

    [Fact]
    public void BrokenFilesThrowOrFallBack()
    {
        string path = TempFile();
        // File.WriteAllText does not create missing directories, so the directory has to exist
        // before the broken contents are written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ \"Dome\": [1, 2");
        Assert.ThrowsAny<Exception>(() => ObservatoryConfig.Load(path));
        // This is valid JSON but has a property the configuration does not know, and the test
        // expects that to throw too.
        File.WriteAllText(path, "{ \"Colour\": 3 }");
        Assert.ThrowsAny<Exception>(() => ObservatoryConfig.Load(path));
        // Unlike the observatory configuration, device settings fall back to defaults: port 1888
        // for unparsable text and 11111 for a missing file.
        File.WriteAllText(path, "not json");
        Assert.Equal(1888, DeviceSettings.Load(path).Nina.Port);
        Assert.Equal(11111, DeviceSettings.Load(path + ".missing").Dome.Port);
    }

    [Fact]
    public void DeviceSettingsRoundTrip()
    {
        var settings = new DeviceSettings();
        settings.Telescope.Host = "127.0.0.1";
        settings.Telescope.AutoConnect = true;
        string path = TempFile();
        settings.Save(path);
        var loaded = DeviceSettings.Load(path);
        Assert.True(loaded.Telescope.Matches("127.0.0.1", 11111, 0));
        Assert.True(loaded.Telescope.AutoConnect);
    }

    [Fact]
    public void DeepEditsRaiseDescendantChanged()
    {
        var config = ObservatoryConfig.CreateDefault();
        int raised = 0;
        config.DescendantChanged += (_, _) => raised++;
        // The first assignment counts as a change, which assumes the default aperture is not 80.
        config.Optics[0].ApertureMm = 80.0;
        config.Optics[0].ApertureMm = 80.0; // unchanged: no event
        Assert.Equal(1, raised);
        var added = new OpticConfig();
        // Adding an optic to the list raises the event by itself, before any of the optic's fields
        // are edited.
        config.Optics.Add(added);
        Assert.Equal(2, raised);
        // An edit two levels down, inside the added optic's style, still reaches the
        // configuration.
        added.Style.LineOpacity = 0.1;
        Assert.Equal(3, raised);
        config.Optics.Remove(added);
        // Removing raised the fourth event. After that the removed optic's edits no longer reach
        // the configuration, so the count stays at 4.
        added.Name = "gone";
        Assert.Equal(4, raised);
    }

    [Fact]
    public void CopyFromKeepsInstances()
    {
        var config = new ObservatoryConfig();
        var dome = config.Dome;
        var other = ObservatoryConfig.CreateDefault();
        other.Dome.RadiusM = 2.5;
        other.Dome.Style.ColorHex = "#000000";
        config.CopyFrom(other);
        // CopyFrom writes values into the existing dome object rather than replacing it, so
        // anything holding config.Dome keeps seeing current values.
        Assert.Same(dome, config.Dome);
        Assert.Equal(2.5, config.Dome.RadiusM);
        Assert.Equal("#000000", config.Dome.Style.ColorHex);
        // Optics come across with the same Id but as new objects, so later edits to the source do
        // not reach this configuration.
        Assert.Equal(other.Optics[0].Id, config.Optics[0].Id);
        Assert.NotSame(other.Optics[0], config.Optics[0]);
    }

    [Fact]
    public void MatchesComparesHostWithoutCase()
    {
        var endpoint = new DeviceEndpointSettings { Host = "Observatory.local", Port = 11112, DeviceNumber = 1 };
        Assert.True(endpoint.Matches("observatory.LOCAL", 11112, 1));
        // Only the host is compared without case. The device number and the port must both match
        // exactly.
        Assert.False(endpoint.Matches("observatory.local", 11112, 0));
        Assert.False(endpoint.Matches("observatory.local", 11111, 1));
    }
}
