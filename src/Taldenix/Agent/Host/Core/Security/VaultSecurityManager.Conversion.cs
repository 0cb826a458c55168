/*
 * Immutable snapshot of vault startup: stage, broker URL, providers, busy flag, error, progress
 * and turn-off permission.
 */
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Host.Core.Security;

public sealed record VaultStartupView(
    VaultStartupStage Stage,
    string BrokerUrl,
    IReadOnlyList<IdentityProviderInfo> Providers,
    bool Busy,
    string? Error,
    VaultConversionProgress? Progress,
    bool CanTurnOff);
