// Stand-in for every server the launcher library talks to (backend API, website sign-in, Microsoft /
// Xbox / Minecraft services, official game-content hosts, update feed), on loopback.
// Start: dotnet run --project stubs/StandIn -- --urls http://127.0.0.1:5170
using VelriVio.StandIn;

var urls = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5170";
await using var server = await StandInServer.StartAsync(urls);
Console.WriteLine($"Stand-in listening on {server.BaseUri}");
await server.App.WaitForShutdownAsync();
