/*
 * Record identifying a plugin source's control by keys, scoped to one project's Guid.
 */
using System;

namespace Taldenix.Agent.Plugin;

public sealed record ToolSourceSwitchRef(
    string PluginId,
    string SourceId,
    string SourceKey,
    string ControlKey,
    Guid ProjectId);
