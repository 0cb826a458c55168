namespace Taldenix.Inference.Common.Setup;

/// <summary>A user-facing validation problem keyed by a stable identity and optional field.</summary>
public sealed record SetupIssue(string Code, string Message, string? FieldId = null,
    string? StepId = null, SetupIssueSeverity Severity = SetupIssueSeverity.Error);
