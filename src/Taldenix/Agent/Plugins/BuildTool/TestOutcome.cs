namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>The test outcome reported to the model and state snapshot.</summary>
/// <param name="Passed">The passed count, or <see langword="null" /> when unknown.</param>
/// <param name="Failed">The failed count, or <see langword="null" /> when unknown.</param>
/// <param name="Skipped">The skipped count, or <see langword="null" /> when unknown.</param>
/// <param name="NotRun">The not-run count, or <see langword="null" /> when unknown.</param>
/// <param name="Total">The total count, or <see langword="null" /> when unknown.</param>
/// <param name="Matched">The matched count used for selection reporting.</param>
/// <param name="Complete">Whether every counted test finished or was recorded.</param>
/// <param name="Failures">The bounded failure details; empty if none failed.</param>
internal sealed record TestOutcome(int? Passed, int? Failed, int? Skipped,
    int? NotRun, int? Total, int? Matched, bool Complete,
    IReadOnlyList<TestFailure> Failures)
{
    /// <summary>Gets the empty outcome with no counts, matches, or failures.</summary>
    public static TestOutcome None { get; } = new(null, null, null, null, null, null,
                                                  false, []);

    /// <summary>
    /// Builds an outcome from a parsed report, using the total as the matched count, or zero when
    /// the run reported no matching tests.
    /// </summary>
    /// <param name="report">The parsed trx report.</param>
    /// <param name="noTestsMatched">Whether the run reported no matching tests.</param>
    /// <returns>The populated outcome.</returns>
    public static TestOutcome From(TrxResult report, bool noTestsMatched)
    {
        // A known total always wins as the matched count; only when the total is unknown does a
        // no-match run report zero, and otherwise matched stays null. For example, total 12 gives
        // matched 12, while a null total with no matching tests gives matched 0.
        return new TestOutcome(report.Passed, report.Failed, report.Skipped, report.NotRun,
                               report.Total,
                               report.Total ?? (noTestsMatched ? 0 : null),
                               report.Complete, report.Failures);
    }
}
