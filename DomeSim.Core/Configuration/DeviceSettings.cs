using System.Text.Json;

namespace DomeSim.Core.Configuration;

/// <summary>The device endpoints kept between runs.</summary>
public sealed class DeviceSettings : ObservableObject
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate,
    };

    public DeviceEndpointSettings Dome { get; }
    public DeviceEndpointSettings Telescope { get; }

    /// <summary>N.I.N.A.'s Advanced API; only Host and Port are used.</summary>
    public DeviceEndpointSettings Nina { get; }

    public DeviceSettings()
    {
        Dome = Track(new DeviceEndpointSettings());
        Telescope = Track(new DeviceEndpointSettings());
        Nina = Track(new DeviceEndpointSettings { Port = 1888 });
    }

    /// <summary>The settings file in the user's DomeSim folder.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DomeSim", "devices.json");

    /// <summary>Reads the settings; defaults when the file is missing or unreadable.</summary>
    public static DeviceSettings Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<DeviceSettings>(File.ReadAllText(path), Json) ?? new DeviceSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new DeviceSettings();
        }
    }

    /// <summary>Writes the settings, creating the folder.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
