/*
 * Immutable view records nest as groups holding instances, which hold tools, with action lists at
 * both group and instance level.
 */
using System.Collections.Generic;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Enabled is a nullable bool, so a group may carry no enabled value, while Tone is a non-nullable
/// enum.
/// </summary>
public sealed record ToolSourceGroupView(
    string ControlKey,
    string Name,
    string Status,
    int Owners,
    bool? Enabled,
    IReadOnlyList<ToolSourceActionView> Actions,
    IReadOnlyList<ToolSourceInstanceView> Instances,
    ToolSourceTone Tone,
    IReadOnlyList<ToolSourceFact> Summary,
    IReadOnlyList<ToolSourceDetailSection> Details);

/// <summary>
/// Both Enabled and Tone are nullable here, so either may be absent on an instance.
/// </summary>
public sealed record ToolSourceInstanceView(
    string SourceKey,
    string Name,
    string Scope,
    string Status,
    bool Direct,
    bool? Enabled,
    IReadOnlyList<ToolSourceToolView> Tools,
    IReadOnlyList<ToolSourceActionView> Actions,
    string Diagnostic,
    ToolSourceState State,
    ToolSourceTone? Tone,
    string ControlKey);

public sealed record ToolSourceToolView(string Id, string Description);

public sealed record ToolSourceActionView(string Label, string CommandId);
