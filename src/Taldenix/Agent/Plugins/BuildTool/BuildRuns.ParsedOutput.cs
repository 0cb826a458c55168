/*
 * Records for parsed build output: each line may carry a diagnostic, a locked file, a step-failure
 * flag and a no-tests-matched flag.
 */
namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed record BuildError(
    int CommandIndex,
    string Text,
    string? Code = null,
    string? Path = null,
    int? Line = null,
    int? Column = null,
    string Severity = "error");

internal sealed record LockedFile(string Path, string? Process);

internal sealed record OutputLine(
    BuildError? Diagnostic,
    LockedFile? Lock,
    bool FailsStep,
    bool NoTestsMatched);
