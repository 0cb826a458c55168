/*
 * Immutable appearance view state whose Scope is "global" unless set at creation.
 */
namespace Taldenix.Agent.Host.Core.Theming;

public sealed record AppearanceViewState
{
    public string Scope { get; init; } = "global";
}
