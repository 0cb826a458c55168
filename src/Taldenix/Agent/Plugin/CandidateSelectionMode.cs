/*
 * Two-value switch between a bundled default candidate and an explicit one.
 */
namespace Taldenix.Agent.Plugin;

public enum CandidateSelectionMode
{
    BundledDefault,
    Explicit,
}
