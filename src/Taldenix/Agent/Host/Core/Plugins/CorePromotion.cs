/*
 * Declares two outcome enums: one for promoting a core and one for its readiness check.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

internal enum CorePromotionOutcome
{
    Activated,
    Retired,
    RetirementFailed,
}

internal enum CoreReadinessOutcome
{
    Ready,
    Failed,
    TimedOut,
    Cancelled,
    Unavailable,
}
