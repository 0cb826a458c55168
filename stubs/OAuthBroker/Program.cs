// Stand-in broker's start: `Taldenix.OAuthBroker.StandIn [port]` serves until Enter or end of input.
using Taldenix.OAuthBroker.StandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 0;
await using var broker = BrokerStandIn.Start(port);
Console.WriteLine(broker.Url);
Console.ReadLine();
