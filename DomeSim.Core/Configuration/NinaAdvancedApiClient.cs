using System.Text.Json;

namespace DomeSim.Core.Configuration;

/// <summary>The dome and telescope values of N.I.N.A.'s active profile; null where the reply held none.</summary>
public sealed record NinaDomeAndTelescopeSettings(
    double? DomeRadiusMm, double? ScopePositionEastWestMm, double? ScopePositionNorthSouthMm,
    double? ScopePositionUpDownMm, double? GemAxisMm, double? LateralAxisMm,
    string? TelescopeName, double? FocalLengthMm, double? FocalRatio);

/// <summary>Reads the active profile from N.I.N.A.'s Advanced API.</summary>
public static class NinaAdvancedApiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Fetches the active profile; throws with N.I.N.A.'s Error text when it reports no success.</summary>
    public static async Task<NinaDomeAndTelescopeSettings> FetchAsync(string host, int port)
    {
        using HttpResponseMessage response = await Http.GetAsync($"http://{host}:{port}/v2/api/profile/show?active=true");
        using JsonDocument reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        JsonElement root = reply.RootElement;
        if (!root.TryGetProperty("Success", out JsonElement success) || !success.GetBoolean())
            throw new InvalidOperationException(root.TryGetProperty("Error", out JsonElement error)
                ? error.GetString() : $"N.I.N.A. answered HTTP {(int)response.StatusCode}");

        JsonElement profile = root.GetProperty("Response");
        double? Number(string section, string name) =>
            profile.TryGetProperty(section, out JsonElement s) && s.ValueKind == JsonValueKind.Object &&
            s.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        string? name = profile.TryGetProperty("TelescopeSettings", out JsonElement t) && t.ValueKind == JsonValueKind.Object &&
            t.TryGetProperty("Name", out JsonElement n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;

        return new NinaDomeAndTelescopeSettings(
            Number("DomeSettings", "DomeRadius_mm"), Number("DomeSettings", "ScopePositionEastWest_mm"),
            Number("DomeSettings", "ScopePositionNorthSouth_mm"), Number("DomeSettings", "ScopePositionUpDown_mm"),
            Number("DomeSettings", "GemAxis_mm"), Number("DomeSettings", "LateralAxis_mm"), name,
            Number("TelescopeSettings", "FocalLength"), Number("TelescopeSettings", "FocalRatio"));
    }
}
