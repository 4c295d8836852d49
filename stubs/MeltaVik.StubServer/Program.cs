/*
 * Runs the stand-in on its own, for starting MeltaVik against it:
 *     dotnet run --project stubs/MeltaVik.StubServer -- [port] [latest-version]
 * then set QUATEFEN_API_BASE to the address it prints.
 */
using MeltaVik.StubServer;

using var server = StubServer.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
if (args.Length > 1) server.LatestVersion = args[1];
Console.WriteLine($"MeltaVik stand-in server on {server.BaseUrl} (Enter stops it)");
Console.ReadLine();
