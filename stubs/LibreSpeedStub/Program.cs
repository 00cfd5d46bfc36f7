// Stand-in for a LibreSpeed speed-test server (see LibreSpeedServer.cs).
// Usage: dotnet run --project stubs/LibreSpeedStub -- PORT
using ValroRio.Stubs;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: LibreSpeedStub PORT");
    return 2;
}
using var server = new LibreSpeedServer(port);
server.Start();
Console.WriteLine($"LibreSpeed stand-in at {server.BaseUrl} (Ctrl+C stops it)");
await Task.Delay(Timeout.Infinite);
return 0;
