namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// What this Harness says of itself on the relay: the parts of its RelayHello that do not depend
/// on the account, the client id or the key.
/// </summary>
internal sealed record RemoteHello(string Name, string Version, string OperatingSystem, bool Headless,
    int Contract, int ContractFrom);
