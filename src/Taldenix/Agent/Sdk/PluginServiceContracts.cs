using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

/// <summary>A model a connection offers, with what the host knows about it.</summary>
public sealed record ModelChoice(
    string ConnectionId,
    string ProviderId,
    string ModelId,
    string DisplayName,
    LlmProviderCapabilities? Capabilities = null,
    long? MaxContextTokens = null,
    long? MaxOutputTokens = null)
{
    public LlmModelAvailability Availability { get; init; }

    public string? AvailabilityReason { get; init; }

    public DateTimeOffset? AvailabilityCheckedAt { get; init; }

    public string? OwnedBy { get; init; }

    /// <summary>The route that selects this model.</summary>
    public ModelRoute Route => new(ConnectionId, ProviderId, ModelId);

    /// <summary>The name shown in pickers: the display name, or the model id when it has none.</summary>
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? ModelId : DisplayName;
}

/// <summary>Web access the host grants a plugin.</summary>
public interface IWebAccess
{
    Task<IAuthorizationCallbackLease> CreateAuthorizationCallbackAsync(
        AuthorizationCallbackOptions options,
        CancellationToken cancellationToken = default);

    Task<IWebClient> CreateClientAsync(WebClientOptions? options = null, CancellationToken cancellationToken = default);
}

/// <summary>An HTTP client made by <see cref="IWebAccess"/>.</summary>
public interface IWebClient : IAsyncDisposable
{
    Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        HttpCompletionOption completionOption = HttpCompletionOption.ResponseHeadersRead,
        CancellationToken cancellationToken = default);
}

/// <summary>The platform's interactive shell, as a process start request for a terminal.</summary>
public interface ITerminalShell
{
    ProcessStartRequest Start(string workingDirectory, string? temporaryDirectory, TerminalSize size);
}

/// <summary>Checks an operation a running tool intends against the call's policy.</summary>
public interface IToolOperationPolicy
{
    Task<OperationDecision> CheckAsync(ToolOperationIntent intent, CancellationToken cancellationToken = default);
}

/// <summary>Reports a running tool's progress to the host.</summary>
public interface IToolProgressReporter
{
    ValueTask ReportAsync(ToolProgress progress, CancellationToken cancellationToken = default);
}

/// <summary>A URL-action prompt on screen; disposing it takes the prompt down.</summary>
public interface IUrlActionPromptLease : IAsyncDisposable
{
    /// <summary>Waits for the action the person takes.</summary>
    Task<UrlPromptAction> ReadActionAsync(CancellationToken cancellationToken = default);

    Task UpdateAsync(UrlActionPrompt prompt, CancellationToken cancellationToken = default);

    Task CompleteAsync(CancellationToken cancellationToken = default);
}

/// <summary>What an application artifact inspector found.</summary>
public sealed record ApplicationArtifactInspection(
    ApplicationArtifactStatus Status,
    ApplicationArtifactIdentity? Identity,
    ArtifactSignature? Signature);

/// <summary>Identity read from an application artifact.</summary>
public sealed record ApplicationArtifactIdentity(string Format, string? Identifier, string? Version, string? Build, string? Executable);

/// <summary>Code signature of an application artifact.</summary>
public sealed record ArtifactSignature(
    ArtifactSignatureState State,
    string? CdHash,
    string? TeamId,
    IReadOnlyList<string> Authorities,
    string? Detail);

/// <summary>Drives the system's own web browser; exported by the core tools as "browser.system".</summary>
public interface ISystemBrowserControl
{
    Task<SystemBrowserReadiness> GetReadinessAsync(CancellationToken cancellationToken = default);

    /// <summary>Asks the person to grant screen capture of the browser.</summary>
    Task RequestCaptureAsync(CancellationToken cancellationToken = default);

    Task<SystemBrowserObservation> ActAsync(SystemBrowserAction action, CancellationToken cancellationToken = default);
}
