/*
 * Stand-in for the update server: starts it on http://localhost:<port>/ over a folder that holds one
 * folder of versioned installer files per container. Usage: dotnet run -- <folder> [port]
 */
var server = new UpdateServer.Server(args[0], args.Length > 1 ? int.Parse(args[1]) : 5080);
server.Start();
Console.WriteLine($"Update server on {server.Address}, serving {Path.GetFullPath(args[0])}; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
