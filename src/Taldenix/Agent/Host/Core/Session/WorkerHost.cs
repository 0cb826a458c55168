using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>A creation request after the plugin binding has been resolved. Unlike <see
/// cref="WorkerForkRequest"/>, this is not a child of an existing worker. It becomes a top-level
/// session record only after its replay seam has atomically created managed worktree identity,
/// the bootstrap transcript, and the optional Project ingestion anchor.</summary>
public sealed record WorkerCreation(
	Guid OriginatingSessionId,
	string OwnerPluginId,
	string Task,
	string? Instructions,
	ModelSelection Model,
	FileScopeSnapshot Files,
	ExecutionPolicy Policy,
	WorkerWorktreePlan? Worktree = null,
	/// <summary>Optional stale-work validation captured by the plugin's product UI preview.</summary>
	WorkerCreationVersion? ExpectedOwner = null,
	[property: JsonConverter(typeof(KebabCaseEnumConverter<WorkerOutcomeDelivery>))]
	WorkerOutcomeDelivery OutcomeDelivery = WorkerOutcomeDelivery.None,
	string? Name = null)
{
	/// <summary>Identifies this intent across worktree, spawn, and replay recovery. Generating it
	/// once in the request prevents a retried dispatch from becoming a second branch.</summary>
	public Guid Id { get; init; } = Guid.NewGuid();

	/// <summary>User files from server-sent draft preview captures, in attachment order. Only
	/// core-owned preview identifiers are accepted here; no plugin may turn a caller path or byte
	/// blob into a draft or session attachment.</summary>
	public IReadOnlyList<Guid> AttachmentPreviewIds { get; init; } = Array.Empty<Guid>();
}

/// <summary>Supplies the optional managed worktree plan for a worker-creation intent. The host
/// still validates every value against the canonical Project roots before any lifecycle work;
/// these strings are identities, not filesystem authority available to a plugin.</summary>
public sealed record WorkerWorktreePlan(
	string WorkspaceRoot,
	string RepositoryPath,
	string RepositoryIdentity,
	string RequestedSourceRef,
	string BaseCommit,
	string BranchName);

/// <summary>The freshness proof a worker-creation plugin received from its product-aware
/// client and Core compared as one atomic set once the native host offered a new spawn intent. Neither revision
/// is a caller-mutable admission gate: the session revision covers the action being acted on and
/// the project/install revision covers the server-published identity the action consumes. Stale
/// values fail preflight before a worktree, worker record, or attachment import can be published.</summary>
public sealed record WorkerCreationVersion(long SessionRevision, long ProjectRevision);

/// <summary>The host-created worktree result a worker-creation lifecycle may publish. Identity and
/// preservation results cross the process seam; raw Git output stays in Core diagnostics.</summary>
public sealed record WorkerWorkspaceAcquisition(
	bool Succeeded,
	string CanonicalPath,
	bool CreatedByCore,
	string? Diagnostic = null);

/// <summary>Cleanup outcome from a worker-creation failure path.</summary>
public sealed record WorkerWorkspaceCleanup(
	WorkerWorkspaceCleanupState State,
	GitPreservationCheck Preservation,
	string? Diagnostic = null);
