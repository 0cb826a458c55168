namespace Taldenix.Inference.Common;

/// <summary>Names one inference implementation: its id, display name, how it is hosted and the tasks it serves.</summary>
public sealed record InferenceImplementationDescriptor(
    string Id, string DisplayName, InferenceImplementationKind Kind, params IReadOnlyList<InferenceTask> Tasks);

/// <summary>Where a result came from: implementation, model, runtime and backend, and how long it took.</summary>
public sealed record InferenceProvenance
{
    public string? ImplementationId { get; init; }
    public string? ModelId { get; init; }
    public string? ModelRevision { get; init; }
    public string? Runtime { get; init; }
    public string? RuntimeVersion { get; init; }
    public string? Backend { get; init; }
    public TimeSpan? Elapsed { get; init; }
}

/// <summary>A credential header built fresh for one HTTP request; never written to logs.</summary>
public sealed record ProviderAuthorizationHeader(string Scheme, string Value)
{
    public override string ToString() => "ProviderAuthorizationHeader { Redacted }";
}

/// <summary>An inference failure classified by <see cref="InferenceFailureCode"/>; the message is safe to show.</summary>
public class InferenceException(InferenceFailureCode code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public InferenceFailureCode Code { get; } = code;
}
