/*
 * Immutable records carry a session policy edit in and the resulting state out:
 * SessionUpdateResult pairs the session snapshot with separate model and policy transition
 * snapshots, and the policy side reports the provider's view through a JSON-polymorphic
 * observation type.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

public sealed record SessionPolicyEdit(
    PermissionMode Mode,
    IReadOnlyList<string> GrantedDirectories)
{
    public IReadOnlyList<string> ReadDirectories { get; init; }
    public string? PrimaryDirectory { get; init; }
}

public sealed record ModelTransitionSnapshot(
    ModelSelection Requested,
    ModelSelection Executing,
    ConfigurationChangeState State,
    string? Diagnostic = null);

/// <summary>
/// System.Text.Json writes a "kind" property holding "not-running", "known" or "unknown", and reads
/// it back to choose which derived record to create.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ProviderNotRunning), "not-running")]
[JsonDerivedType(typeof(ProviderPolicyKnown), "known")]
[JsonDerivedType(typeof(ProviderPolicyUnknown), "unknown")]
public abstract record ProviderPolicyObservation;

public sealed record ProviderNotRunning : ProviderPolicyObservation;

public sealed record ProviderPolicyKnown(ExecutionPolicy Policy)
    : ProviderPolicyObservation;

public sealed record ProviderPolicyUnknown(string? Diagnostic)
    : ProviderPolicyObservation;

/// <summary>
/// Requested, host-effective and provider-reported policies are held separately, so any difference
/// between them can be seen alongside the change state.
/// </summary>
public sealed record PolicyTransitionSnapshot(
    ExecutionPolicy Requested,
    ExecutionPolicy HostEffective,
    ProviderPolicyObservation ProviderEffective,
    PolicyChangeState State,
    bool ExecutionBlocked,
    string? Diagnostic = null);

public sealed record SessionUpdateResult(
    SessionSnapshot Snapshot,
    ModelTransitionSnapshot Model,
    PolicyTransitionSnapshot Policy);
