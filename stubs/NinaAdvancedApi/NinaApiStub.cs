// STAND-IN: N.I.N.A. with its Advanced API plugin, which cannot be had here. It serves the active
// profile from a JSON file on any of this machine's addresses or names, wrapped as the Advanced API
// wraps its replies.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DomeSim.Stubs.NinaAdvancedApi;

/// <summary>A server answering GET /v2/api/profile/show?active=true from a profile file.</summary>
public sealed class NinaApiStub : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly string _profilePath;

    /// <summary>Starts serving <paramref name="profilePath"/> on <paramref name="port"/>.</summary>
    public NinaApiStub(int port, string profilePath)
    {
        _profilePath = profilePath;
        _http.Prefixes.Add($"http://*:{port}/");
        _http.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var (status, reply) = Handle(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString()));
            context.Response.Close();
        }
    }

    private (int, JsonObject) Handle(HttpListenerRequest request)
    {
        if (request.HttpMethod != "GET" || request.Url!.AbsolutePath.TrimEnd('/') != "/v2/api/profile/show" ||
            request.QueryString["active"] != "true")
            return (404, Wrap(null, "Unknown endpoint", 404));
        try
        {
            return (200, Wrap(JsonNode.Parse(File.ReadAllText(_profilePath)), "", 200));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return (500, Wrap(null, "Could not read the active profile: " + e.Message, 500));
        }
    }

    private static JsonObject Wrap(JsonNode? response, string error, int status) => new()
    {
        ["Response"] = response ?? "", ["Error"] = error, ["StatusCode"] = status, ["Success"] = status == 200, ["Type"] = "API",
    };

    /// <summary>Stops serving.</summary>
    public void Dispose() => _http.Close();
}
