/*
 * Collects build errors from a run, drops exact duplicates, counts every unique error and warning,
 * and keeps at most 20 per group for display. Missing-prerequisite errors are listed ahead of
 * other errors and warnings. Missing encodes a prerequisite as a BuildError, and PrerequisiteOf
 * decodes it again.
 */
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed class RunDiagnostics
{
    public const string PrerequisiteCode = "missing-prerequisite";

    private readonly HashSet<string> seen = new(StringComparer.Ordinal);
    private readonly List<BuildError> prerequisites = [];
    private readonly List<BuildError> errors = [];
    private readonly List<BuildError> warnings = [];

    public int ErrorCount { get; private set; }

    public int WarningCount { get; private set; }

    public MissingPrerequisite? Prerequisite { get; private set; }

    public IReadOnlyList<BuildError> Selected =>
        [.. prerequisites.Concat(errors).Concat(warnings).Take(20)];

    public bool Add(BuildError error)
    {
        // A duplicate returns false and changes no count; null fields join as empty text, so a
        // null field and an empty one produce the same key.
        if (!seen.Add(Key(error)))
        {
            return false;
        }

        var prerequisite = PrerequisiteOf(error);
        var fatal = error.Severity == "error";
        if (fatal)
        {
            ErrorCount++;
        }
        else
        {
            WarningCount++;
        }

        // Keeps the first prerequisite found, even from a non-error entry, which is still counted
        // and filed as a warning.
        Prerequisite ??= prerequisite;

        var bucket = prerequisite is not null && fatal ? prerequisites : fatal ? errors : warnings;
        // The counts above keep growing past this cap, so ErrorCount can exceed the number of
        // entries shown.
        if (bucket.Count < 20)
        {
            bucket.Add(error);
        }

        return true;
    }

    public static BuildError Missing(int step, MissingPrerequisite prerequisite) =>
        new(step, prerequisite.Detail, PrerequisiteCode, prerequisite.Name, null, null, "error");

    public static MissingPrerequisite? PrerequisiteOf(BuildError error) =>
        error.Code == PrerequisiteCode && error.Path is { } name
            ? new MissingPrerequisite(name, error.Text)
            : DotnetOutputClassifier.Prerequisite(error);

    private static string Key(BuildError error) =>
        string.Join(
            '\u001f',
            error.CommandIndex,
            error.Severity,
            error.Code,
            error.Path,
            error.Line,
            error.Column,
            error.Text);
}
