using System.Text.Json;

namespace DomeSim.Alpaca;

/// <summary>Reads and writes members of one device through the Alpaca device API.</summary>
public sealed class AlpacaDeviceClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly int ClientId = Random.Shared.Next(1, 65536);
    private static int _transaction;
    private readonly string _baseUrl;

    /// <summary>A client for device <paramref name="deviceNumber"/> of <paramref name="deviceType"/> (e.g. "dome").</summary>
    public AlpacaDeviceClient(string host, int port, string deviceType, int deviceNumber) =>
        _baseUrl = $"http://{host}:{port}/api/v1/{deviceType.ToLowerInvariant()}/{deviceNumber}/";

    /// <summary>GETs a member and returns its Value.</summary>
    public async Task<JsonElement> GetAsync(string member)
    {
        string url = $"{_baseUrl}{member}?ClientID={ClientId}&ClientTransactionID={NextTransaction()}";
        using HttpResponseMessage response = await Http.GetAsync(url);
        return await ReadValueAsync(response);
    }

    /// <summary>PUTs a member with form fields, e.g. ("Connected", "true").</summary>
    public async Task PutAsync(string member, params (string Name, string Value)[] fields)
    {
        var form = fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).Concat(new Dictionary<string, string>
        {
            ["ClientID"] = ClientId.ToString(),
            ["ClientTransactionID"] = NextTransaction().ToString(),
        });
        using HttpResponseMessage response = await Http.PutAsync(_baseUrl + member, new FormUrlEncodedContent(form));
        await ReadValueAsync(response);
    }

    private static int NextTransaction() => Interlocked.Increment(ref _transaction);

    /// <summary>The Value of an Alpaca reply; throws with the device's message when ErrorNumber is not 0.</summary>
    internal static async Task<JsonElement> ReadValueAsync(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();
        using JsonDocument reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        JsonElement root = reply.RootElement;
        if (root.TryGetProperty("ErrorNumber", out JsonElement error) && error.GetInt32() != 0)
            throw new InvalidOperationException(root.GetProperty("ErrorMessage").GetString());
        return root.TryGetProperty("Value", out JsonElement value) ? value.Clone() : default;
    }
}
