// Stand-in for the licence service: `dotnet run --project stubs/LicenseServerStandIn -- <port>`.
using LicenseServerStandIn;

using var server = new LicenseServer(args.Length > 0 ? int.Parse(args[0]) : 0).Start();
Console.WriteLine($"Licence server stand-in (refuses every key) at {server.ServiceUrl}");
Console.WriteLine("Press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
