// Stand-in broker's start: `Taldenix.OAuthBroker.StandIn [port]` serves until an empty line or end of
// input; every other line typed is a device sign-in's user code, approved as this operator's account.
// The relay stand-in shares the port: the remote plugin reaches the relay at the broker's address, and
// the relay takes each client's account from the broker session it presents, so desktops signed in
// separately to one account meet.
using Taldenix.OAuthBroker.StandIn;
using Taldenix.RemoteRelay.StandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 0;
await using var broker = BrokerStandIn.Start(port);
await using var relay = RelayStandIn.Start(broker.Url.Port, broker.AccountOf);
Console.WriteLine(broker.Url);
while (Console.ReadLine() is { Length: > 0 } line)
{
    Console.WriteLine(broker.Approve(line) is { } label
        ? $"Approved the sign-in of {label}."
        : $"No pending sign-in has the code {line}.");
}
