using System.Collections.Immutable;
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Reports activation with the stored promotion version.</summary>
internal sealed record CorePromotionResult(CorePromotionOutcome Outcome, CoreUpgradeOperation? Promotion = null,
    ImmutableArray<CoreReadinessResult> Readiness = default, CoreUpgradeDiagnostic? Diagnostic = null,
    CoreActivationStoreState StoreState = null!);
