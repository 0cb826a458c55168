namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>What the sign-in widget shows, already decided in the host. It is an
/// immutable value so the widget is a pure renderer and cannot race the background
/// polling that replaces it between reads.</summary>
public sealed record BrokerAccountView(
    Uri? Broker,
    BrokerAccountStatus Status,
    string? AccountId = null,
    bool Administrator = false,
    string? Operation = null,
    string? Label = null);
