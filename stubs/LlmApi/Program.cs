// Stand-in LLM API's start: `Taldenix.LlmApi.StandIn [port]` prints its base URL and serves until Enter or end of input.
using Taldenix.Stubs.LlmApi;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 0;
await using var server = new LlmApiStandIn(port: port);
Console.WriteLine(server.BaseUrl);
Console.ReadLine();
