/*
 * Record bundling one plugin source's ids, names, managing page, groups, instances and removed log
 * keys; record equality compares the lists by reference, not contents.
 */
using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

public sealed record ToolSourceView(
    string PluginId,
    string SourceId,
    string PluginName,
    string SourceName,
    ToolSourceManagedPage ManagedInPage,
    IReadOnlyList<ToolSourceGroupView> Groups,
    IReadOnlyList<ToolSourceInstanceView> Instances,
    IReadOnlyList<string> RemovedLogKeys);
