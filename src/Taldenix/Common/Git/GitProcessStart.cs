/*
 * Describes a Git process launch, plus a result pairing a nullable exit code with an optional
 * diagnostic.
 */
namespace Taldenix.Common.Git;

public sealed record GitProcessStart(
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    IReadOnlyDictionary<string, string> Environment,
    GitProcessKind Kind);

public sealed record GitExit(int? ExitCode, string? Diagnostic = null);
