// A stand-in for the game's server. Start: dotnet run --project stubs/BgServer -- 5080
using Microsoft.Extensions.Hosting;
var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var server = BgServer.Server.Start(port);
System.Console.WriteLine($"BgServer stand-in on http://127.0.0.1:{port}/");
server.WaitForShutdownAsync().GetAwaiter().GetResult();
