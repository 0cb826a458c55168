namespace Taldenix.Agent.Plugins.BuildTool;

// One test's failure record: the fully qualified name, the assertion text,
// and whatever stack the test adapter recorded.
internal sealed record TestFailure(
    string FullyQualifiedName,
    string Message,
    string StackTrace);

/// <summary>
/// Counts are nullable because a result file may omit them; Complete and Reason say whether the
/// summary can be trusted and why not.
/// </summary>
internal sealed record TrxResult(
    int? Passed,
    int? Failed,
    int? Skipped,
    int? NotRun,
    int? Total,
    bool Complete,
    IReadOnlyList<TestFailure> Failures,
    string? Reason);
