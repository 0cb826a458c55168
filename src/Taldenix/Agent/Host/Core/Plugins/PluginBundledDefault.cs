/*
 * Pairs a plugin candidate key with whether it is enabled by default.
 */
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record PluginBundledDefault(
    CandidateKey Candidate,
    bool Enabled);
