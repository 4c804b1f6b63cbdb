using DomeSim.Stubs.AlpacaDevices;

using var stub = new AlpacaDeviceStub(args);
Console.WriteLine($"Stand-in Alpaca dome #0 and telescope #0 on http://localhost:{stub.Port} (any address), discovery on UDP 32227 (broadcast too). Ctrl+C stops.");
await Task.Delay(Timeout.Infinite);
