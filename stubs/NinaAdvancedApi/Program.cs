using DomeSim.Stubs.NinaAdvancedApi;

// Arguments: [profile.json] [port]; the sample profile beside this file and port 1888 by default.
string profile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "profile.json");
int port = args.Length > 1 ? int.Parse(args[1]) : 1888;
using var stub = new NinaApiStub(port, profile);
Console.WriteLine($"Stand-in N.I.N.A. Advanced API on http://localhost:{port}/v2/api/profile/show?active=true (any address) serving {profile}. Ctrl+C stops.");
await Task.Delay(Timeout.Infinite);
