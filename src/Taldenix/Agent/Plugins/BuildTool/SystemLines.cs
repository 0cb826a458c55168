/*
 * Formats the "system" channel log lines of a build run and parses them back into one outcome per
 * planned step. The Started and Ended texts are written in the exact shapes that the StartedLine
 * and EndedLine patterns read, and invariant culture keeps the numbers parseable. Steps is the
 * reader, and it pairs the parsed lines with the recipe's phases by index.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.BuildTool;

internal static partial class SystemLines
{
    /// <summary>
    /// Arguments are rendered with shell-style quoting so spaces and quotes stay unambiguous in the
    /// log.
    /// </summary>
    public static string Started(int step, IReadOnlyList<string> argv) =>
        string.Create(CultureInfo.InvariantCulture,
            $"step {step} started: {Render(argv)}");

    // The marker and WHERE the files came from is what tells an embedded
    // bundle's host copy apart from a plugin install package; the
    // step's argv alone reads the same for both.
    public static string HostInstallStarted(int step, string bundle) =>
        string.Create(CultureInfo.InvariantCulture,
            $"step {step} started: host install {bundle}");

    public static string HostInstall(string detail) => "host install: " + detail;

    public static string PluginInstallStarted(int step, string package) =>
        string.Create(CultureInfo.InvariantCulture,
            $"step {step} started: plugin install {package}");

    public static string PluginInstall(string detail) => "plugin install: " + detail;

    /// <summary>
    /// A null exit code is written as "none" and a null duration as 0, e.g. "step 2 ended: passed,
    /// exit 0, 1530 ms". Steps only recognizes states made of lowercase letters and hyphens.
    /// </summary>
    public static string Ended(StepOutcome outcome) =>
        string.Create(CultureInfo.InvariantCulture,
            $"step {outcome.Index} ended: {outcome.State}, exit {outcome.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "none"}, {outcome.DurationMs.GetValueOrDefault()} ms");

    public static string StopRequested(string reason) => "stop requested: " + reason;

    public static string FeedCredential(string key) =>
        "package feed credential: " + key;

    public static string Missing(MissingPrerequisite missing) =>
        "missing prerequisite: " + missing.Name + ": " + missing.Detail;

    public static string RunEnded(string state) => "run ended: " + state;

    // The checkpoint tool's contract reduced to log lines: a started step
    // without an ended one was mid-flight, and every planned step is always
    // present in the result.
    public static IReadOnlyList<StepOutcome> Steps(
        BuildRunRecipe recipe,
        IEnumerable<LogLine> lines,
        string unfinished)
    {
        HashSet<int> started = [];
        var phases = recipe.Phases;
        var ended = new Dictionary<int, StepOutcome>();
        // Lines on any other channel are ignored, even when their text looks like a step line.
        foreach (var line in lines.Where(static line => line.Channel == "system"))
        {
            // The host-install and plugin-install start lines share the "step N started" prefix,
            // so they also count as starts.
            var begin = StartedLine().Match(line.Text);
            if (begin.Success)
            {
                started.Add(int.Parse(begin.Groups["index"].Value, CultureInfo.InvariantCulture));
                continue;
            }
            var finish = EndedLine().Match(line.Text);
            if (!finish.Success)
                continue;
            var index = int.Parse(finish.Groups["index"].Value, CultureInfo.InvariantCulture);
            var code = finish.Groups["exit"].Value;
            // Ended lines for indices past the recipe's phases are dropped. A later ended line for
            // the same index replaces an earlier one.
            if (index < phases.Count)
                ended[index] = new StepOutcome(
                    index, phases[index],
                    code == "none" ? null : int.Parse(code, CultureInfo.InvariantCulture),
                    finish.Groups["state"].Value,
                    long.Parse(finish.Groups["ms"].Value, CultureInfo.InvariantCulture));
        }
        // The result has exactly one outcome per phase, in phase order. A step with no ended line
        // gets the caller's unfinished state if it started, otherwise "skipped", with no exit code
        // or duration.
        return
        [
            .. phases.Select((phase, index) =>
                ended.TryGetValue(index, out var outcome)
                    ? outcome
                    : new StepOutcome(
                        index,
                        phase,
                        null,
                        started.Contains(index) ? unfinished : "skipped",
                        null)),
        ];
    }

    /// <summary>
    /// Arguments are joined with single spaces. An argument that is empty or has any character
    /// outside the plain set is wrapped in single quotes, and each embedded quote becomes '\''. For
    /// example, ["dotnet","build","my app"] renders as dotnet build 'my app'.
    /// </summary>
    public static string Render(IReadOnlyList<string> argv)
    {
        var builder = new StringBuilder();
        foreach (var argument in argv)
        {
            if (builder.Length > 0)
                builder.Append(' ');
            builder.Append(
                argument.Length > 0 && PlainElement().IsMatch(argument)
                    ? argument
                    : "'" + argument.Replace("'", "'\\''", StringComparison.Ordinal) + "'");
        }
        return builder.ToString();
    }

    [GeneratedRegex("^step (?<index>\\d+) started", RegexOptions.CultureInvariant)]
    private static partial Regex StartedLine();

    [GeneratedRegex("^step (?<index>\\d+) ended: (?<state>[a-z-]+), exit (?<exit>-?\\d+|none), (?<ms>\\d+) ms$", RegexOptions.CultureInvariant)]
    private static partial Regex EndedLine();

    /// <summary>
    /// The plain set is letters, digits and _@%+=:,./- and an argument made only of these is
    /// written unquoted.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_@%+=:,./-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex PlainElement();
}
