using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// A request to spawn a worker subsession.
/// </summary>
public sealed record BackgroundWorkerRequest(
    Guid OriginatingSessionId,
    string Task,
    string? Instructions = null,
    ModelRoute? Model = null,
    LlmReasoningLevel? ThinkingLevel = null,
    WorkerWorkspaceRequest? Workspace = null,
    [property: JsonConverter(typeof(KebabCaseEnumConverter<WorkerOutcomeDelivery>))]
    WorkerOutcomeDelivery OutcomeDelivery = WorkerOutcomeDelivery.OriginQueue,
    ExecutionPolicy? Policy = null,
    string? Name = null)
{
    /// <summary>
    /// Defaults to a shared empty array rather than null, so readers can enumerate without a null
    /// check; a deserialized request that omits the property keeps this empty list. Each request
    /// set through the initializer replaces it with its own list.
    /// </summary>
    public IReadOnlyList<string> AttachmentPaths { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Host-neutral worker directory or repository workspace selection.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ExistingWorkerDirectory), "existing-directory")]
[JsonDerivedType(typeof(NewWorkerWorktree), "new-worktree")]
public abstract record WorkerWorkspaceRequest;

/// <summary>
/// Bind a worker to an existing directory.
/// </summary>
public sealed record ExistingWorkerDirectory(string? Directory = null)
    : WorkerWorkspaceRequest;

/// <summary>
/// Create a new Git worktree from explicit repository inputs. Callers
/// should supply a commit ref and a new branch name.
/// </summary>
public sealed record NewWorkerWorktree(
    string RepositoryPath,
    string SourceRef,
    string BranchName)
    : WorkerWorkspaceRequest;

/// <summary>
/// Outcome of stopping work associated with a session.
/// </summary>
public sealed record BackgroundStopResult(
    BackgroundStopStatus Status,
    string? Diagnostic = null);
