/*
 * Immutable records that carry tool-source log, group, enablement and execution messages. Record
 * equality compares the list fields by reference, not by their contents.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

public sealed record ToolSourceLogAppend(
    Guid HandleId,
    string SourceKey,
    IReadOnlyList<ToolSourceLogEntry> Entries);

public sealed record ToolSourceGroupPublish(
    Guid HandleId,
    ToolSourceGroupSnapshot Group);

public sealed record ToolSourceGroupRemove(
    Guid HandleId,
    string ControlKey);

public sealed record SourceEnabledChange(
    string SourceId,
    string ControlKey,
    Guid ProjectId,
    bool Enabled);

public sealed record DisabledSourcesResult(IReadOnlyList<ToolSourceDisabledEntry> Entries);

/// <summary>
/// SourceId and SourceKey default to null when omitted. Input is valid only while its parent
/// JsonDocument is undisposed.
/// </summary>
public sealed record ToolExecution(
    string ToolId,
    JsonElement Input,
    ToolCallContext Context,
    string SourceId = null,
    string SourceKey = null);
