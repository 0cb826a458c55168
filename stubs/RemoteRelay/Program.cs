// Stand-in relay's start: `Taldenix.RemoteRelay.StandIn [port]` serves until Enter or end of input.
using Taldenix.RemoteRelay.StandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 0;
await using var relay = RelayStandIn.Start(port);
Console.WriteLine(relay.Url);
Console.ReadLine();
