namespace Taldenix.Inference.Common.Setup;

/// <summary>The outcome of validating a setup; valid when none of its issues is an error.</summary>
public sealed record SetupValidation(IReadOnlyList<SetupIssue> Issues)
{
    /// <summary>
    /// Warnings alone keep the result valid; an empty issue list is valid.
    /// </summary>
    public bool IsValid => Issues.All(static issue => issue.Severity != SetupIssueSeverity.Error);
    public static SetupValidation Valid { get; } = new([]);
}

public sealed record SetupEditResult(SetupEditState State, IReadOnlyList<SetupIssue> Issues)
{
    /// <summary>
    /// A shared instance with no issues, so callers need not allocate one per successful edit.
    /// </summary>
    public static SetupEditResult Applied { get; } = new(SetupEditState.Applied, []);
}

public sealed record SetupCommitResult(SetupCommitState State, string? Version = null,
    IReadOnlyList<SetupIssue>? Issues = null);
