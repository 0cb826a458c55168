using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Remote;

/// <summary>One RPC action target. Mirrors plugin source + control + command triple.</summary>
public sealed record RemoteToolSourceActionTarget(
    string PluginId,
    string SourceId,
    string SourceKey,
    string ControlKey,
    string CommandId);

/// <summary>One Trigger command request.</summary>
public sealed record RemoteToolSourceRun(
    RemoteToolSourceActionTarget Action,
    Guid? ProjectId);

/// <summary>One command-state switch request.</summary>
public sealed record RemoteToolSourceSwitch(
    RemoteToolSourceSwitchTarget Target,
    bool Enabled);

/// <summary>One log pull request with its cursor.</summary>
public sealed record RemoteToolSourceLogRead(
    string PluginId,
    string SourceId,
    string SourceKey,
    long AfterSequence);

/// <summary>Lines past a cursor plus the cursors a tailer needs to resume.</summary>
public sealed record RemoteToolSourceLog(
    IReadOnlyList<RemoteToolSourceLogLine> Lines,
    long NextSequence,
    long EvictedBefore);

/// <summary>A single retained log line.</summary>
public sealed record RemoteToolSourceLogLine(
    long Sequence,
    string Channel,
    string Level,
    DateTimeOffset Timestamp,
    string Text,
    long DroppedBefore,
    bool Truncated);

/// <summary>
/// Response carrying the account usage rows. The positional record keeps the list reference it is
/// given without copying or null-checking it, so a caller that later mutates the underlying list
/// changes this response too. Record equality compares Rows by reference, not by contents.
/// </summary>
public sealed record RemoteUsage(IReadOnlyList<RemoteUsageRow> Rows);
