/*
 * Declares four immutable records with value equality: a start ticket holding scope and policy,
 * facts about a tool run, and a restart preparation holding only an id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core.Diagnostics;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Session;
public sealed record ProcessStartTicket(
    Guid Id,
    HostScopeTarget Scope,
    ExecutionPolicy Policy);

public sealed record ToolRunFacts(
    ConversationOwner Owner,
    Guid ProjectId,
    Guid? SnapshotSessionId,
    Guid? OriginatingSessionId,
    Guid? WorkerId,
    HostScopeTarget Scope,
    FileScopeSnapshot Files,
    ExecutionPolicy Policy) {
    /// <summary>
    /// Set only through an object initializer, since it is not a constructor parameter; it defaults
    /// to an empty array when omitted.
    /// </summary>
    public IReadOnlyList<DenyRule> Rules { get; init; } = Array.Empty<DenyRule>();
}

public sealed record HostRestartPreparation(Guid Id);
