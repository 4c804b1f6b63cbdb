using DomeSim.Stubs.AlpacaDevices;

using var stub = new AlpacaDeviceStub(args);
Console.WriteLine($"Stand-in Alpaca dome #0 and telescope #0 on http://127.0.0.1:{stub.Port}, discovery on 127.0.0.1:32227. Ctrl+C stops.");
await Task.Delay(Timeout.Infinite);
