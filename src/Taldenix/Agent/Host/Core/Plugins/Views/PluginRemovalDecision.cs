using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>
/// What the operator chose in the remove dialog.
/// </summary>
public sealed record PluginRemovalDecision(
    bool Confirmed,
    CandidateKey? Replacement,
    bool UseBundledDefault = false,
    bool Forget = false,
    bool DeleteData = false);
