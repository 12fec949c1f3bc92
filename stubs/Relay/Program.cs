using CylaNia.Relay;

// dotnet run --project stubs/Relay -- PORT
var relay = new RelayServer(args.Length > 0 ? int.Parse(args[0]) : CylaNia.Core.Relay.RelayProtocol.DefaultPort);
Console.WriteLine($"Relay stand-in listening on 127.0.0.1:{relay.Port}");
await relay.RunAsync();
