/*
 * Immutable records describing one application run, and a pairing of the current and previous runs
 * with candidate crash reports.
 */
namespace Taldenix.Agent.Plugin;

public sealed record ApplicationRunDiagnostic(
    Guid RunId,
    int ProcessId,
    DateTimeOffset Started,
    bool Completed,
    string ExitReason,
    string AttributedPlugin,
    IReadOnlyList<string> Evidence);

public sealed record ApplicationRunsDiagnostic(
    ApplicationRunDiagnostic Current,
    ApplicationRunDiagnostic Previous,
    IReadOnlyList<string> CandidateCrashReports);
