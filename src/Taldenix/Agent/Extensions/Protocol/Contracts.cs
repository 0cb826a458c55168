using System;
using System.Collections.Generic;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>
/// One message the extension publishes: a deliberate, discrete action
/// (invariant 7). The topic must fall under a declared publish namespace.
/// </summary>
public sealed record BusPublication(
    string Topic,
    JsonElement Payload,
    bool Retain = false);

/// <summary>
/// A filter on the subscribe channel: the topic filters this extension
/// wants to receive. Host brokerage notwithstanding, a subscribing
/// extension always receives the health topics of every hosted process
/// (invariant 1).
/// </summary>
public sealed record BusFilter(string TopicFilter);

/// <summary>
/// Registration of an extension tool handler. Capability invocation
/// itself flows to <see cref="IExtensionMessageBus.InvokeCapabilityAsync"/>
/// as a call carrying a capability lease.
/// </summary>
public sealed record ToolRegistration(string ToolId);

/// <summary>
/// Registration of an extension source by its SourceId alone. HelpRegistration carries a SourceId
/// too, so a help page is matched to a source by that same string value.
/// </summary>
public sealed record SourceRegistration(string SourceId);

/// <summary>
/// Extension-owned help page. The bundled JSON has exactly the host help
/// schema.
/// </summary>
public sealed record HelpRegistration(string SourceId, string GroupName, string HelpJson);

/// <summary>
/// SDK-neutral source snapshot. Host tool names and recoverable failures are
/// returned in the RPC result rather than as throws to the source.
/// </summary>
public sealed record ToolSourcePublish(
    Guid HandleId,
    string SourceKey,
    ToolSourceScope Scope,
    ToolSourceState State,
    IReadOnlyList<AgentToolDefinition> Tools,
    string? Diagnostic = null,
    bool ReachesSessionWorkers = true,
    bool Direct = true,
    IReadOnlyList<ToolSourceAction>? Actions = null,
    string? DisplayName = null,
    string? ControlKey = null,
    ToolSourceStatus? Status = null);

/// <summary>
/// Removal carries the same HandleId and SourceKey pair as ToolSourcePublish, so it names a
/// snapshot only by the two fields a publish supplied. None of the state, scope or tool list is
/// repeated here.
/// </summary>
public sealed record ToolSourceRemove(Guid HandleId, string SourceKey);
