// Stand-in for SQL Server: `dotnet run --project stubs/SqlServerStandIn -- <estate.json> <port>`.
using SqlServerStandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: SqlServerStandIn <estate.json> [port]");
    return 2;
}

// Without a port argument, any free loopback port is used, not SQL Server's usual 1433.
using var server = new TdsServer(Estate.Load(args[0]), args.Length > 1 ? int.Parse(args[1]) : 0).Start();
Console.WriteLine($"SQL Server stand-in answering Job Timeline's scripts at {server.DataSource} (Encrypt=Optional). Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
