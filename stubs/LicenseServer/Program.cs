// Starts the refusing licence-server stand-in (see RefusingLicenseServer.cs) and logs what it answers.
//   dotnet run --project stubs/LicenseServer [port]      (default port 5080; Ctrl+C ends it)
using LicenseServer;

using var server = RefusingLicenseServer.Start(args.Length > 0 ? int.Parse(args[0]) : 5080);
server.Served += Console.WriteLine;
Console.WriteLine($"Refusing licence server on {server.Url}; point the program at it with MAINTENANCE_MACHINE_LICENSE_URL={server.Url}");
await Task.Delay(Timeout.Infinite);
