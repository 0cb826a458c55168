/*
 * One immutable row of long counters, labelled by feature, connection and model strings.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteUsageRow(
    string Feature, string Connection, string Model,
    long Calls, long UnknownCalls, long Input, long Output, long Total);
