using System.Text;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>How one planned step of a run ended, or "pending", "skipped" or the unfinished state while it has not.</summary>
internal sealed record StepOutcome(int Index, string Phase, int? ExitCode, string State, long? DurationMs);

/// <summary>One step of a run as the tools and the output panel show it: the command line and where it ran.</summary>
internal sealed record StepSnapshot(int Index, string Command, string WorkingDirectory, string State, int? ExitCode, long? DurationMs);

/// <summary>A run at one moment: its steps, the diagnostics picked from its output, the output's tail and where the whole output is kept.</summary>
internal sealed record BuildRunSnapshot(
    Guid RunId,
    long AdmissionSequence,
    string Target,
    string State,
    ConversationOwner Owner,
    Guid SessionId,
    string Workspace,
    DateTimeOffset Started,
    long ElapsedMs,
    IReadOnlyList<StepSnapshot> Steps,
    IReadOnlyList<BuildError> Diagnostics,
    int ErrorCount,
    int WarningCount,
    string Tail,
    bool TailTruncated,
    string? Note,
    bool Stopping,
    string OutputPath);

/// <summary>Which tests a test run runs.</summary>
internal abstract record TestSelection;

/// <summary>Exactly the tests of these fully qualified names.</summary>
internal sealed record TestNames(IReadOnlyList<string> Names) : TestSelection;

/// <summary>The tests that carry every one of these traits.</summary>
internal sealed record TestTraits(IReadOnlyList<KeyValuePair<string, string>> Traits) : TestSelection;

/// <summary>The tests a VSTest filter expression picks.</summary>
internal sealed record TestFilter(string Filter) : TestSelection;

/// <summary>Every test of the project.</summary>
internal sealed record AllTests : TestSelection;

/// <summary>The VSTest --filter expression of a selection; null runs every test.</summary>
internal static class VsTestFilter
{
    internal static string? Build(TestSelection selection) => selection switch
    {
        TestNames names => string.Join('|', names.Names.Select(name => "FullyQualifiedName=" + Escape(name))),
        TestTraits traits => string.Join('&', traits.Traits.Select(trait => trait.Key + "=" + Escape(trait.Value))),
        TestFilter filter => filter.Filter,
        _ => null
    };

    /// <summary>The characters the filter syntax gives a meaning are escaped with a backslash.</summary>
    private static string Escape(string value)
    {
        StringBuilder escaped = new(value.Length);
        foreach (char character in value)
        {
            if (character is '\\' or '(' or ')' or '&' or '|' or '=' or '!' or '~') escaped.Append('\\');
            escaped.Append(character);
        }
        return escaped.ToString();
    }
}
