using System;
using System.Collections.Generic;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>A single diagnostic produced while loading an extension.</summary>
public sealed record LoadDiagnostic(
    LoadDiagnosticSeverity Severity,
    string Id,
    string Message,
    string Path,
    int? Line,
    int? Column);

/// <summary>Payload for <c>client.loadFailed</c>.</summary>
public sealed record LoadFailedParams(
    LoadFailureStage Stage,
    string Message,
    IReadOnlyList<LoadDiagnostic> Diagnostics);

/// <summary>JSON-RPC return for calls that return null; distinguishes request from fire-and-forget.</summary>
public sealed record EmptyResult
{
    /// <summary>Canonical non-null empty result.</summary>
    public static EmptyResult Value { get; } = new();
}

/// <summary>Opaque reference to an SDK-owned handle.</summary>
public sealed record HandleReference(Guid HandleId);

/// <summary>Disable-the-worker request payload.</summary>
public sealed record DisableRequest(string Reason);

/// <summary>Startup registration for a command.</summary>
public sealed record CommandRegistration(string CommandId);

/// <summary>Startup registration for a turn-context handler.</summary>
public sealed record TurnContextRegistration(string HandlerId);

/// <summary>Startup registration for a composer completion source.</summary>
public sealed record ComposerSourceRegistration(string NamespaceId);

/// <summary>Initial discovery request for one composer namespace/scope.</summary>
public sealed record ComposerCatalogRequest(string NamespaceId, ComposerScope Scope);

/// <summary>Completion request routed to a specific composer namespace.</summary>
public sealed record ComposerCompletionCall(string NamespaceId, ComposerCompletionRequest Request);
