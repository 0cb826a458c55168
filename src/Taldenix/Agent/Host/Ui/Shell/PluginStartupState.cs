using System.Collections.Immutable;
using Taldenix.Agent.Host.Ui.Components.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>Lifetime identity of mounted extensions, excluding scan epoch and discoverable metadata.</summary>
public sealed record PluginStartupMatch(
    long Revision,
    PluginStartupIdentity Identity,
    UiTargetSnapshot Target,
    bool Available,
    string? Diagnostic);

/// <summary>
/// Ready separates "matching not finished" from a finished match that found no extensions.
/// </summary>
public sealed record PluginStartupLayoutView(
    bool Ready,
    ImmutableArray<PluginStartupMatch> Matches);
