/*
 * Turns a test step's result.trx into a TrxResult: the outcome counters, up to MaxFailures failed
 * tests with their message and stack trace, whether the run looks complete, and a message when it
 * does not. A missing file, a document without counters, and XML or file access errors each give a
 * result with no counts and a reason instead of throwing. Location pulls a source path and line
 * out of a failure's stack trace.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>Reads the result.trx a test step writes into its reports folder: the counters and each failed test.</summary>
internal static partial class TrxReader
{
    internal const string FileName = "result.trx";
    internal const int MaxFailures = 50;

    internal static TrxResult Read(string reportsDirectory)
    {
        string path = Path.Combine(reportsDirectory, FileName);
        if (!File.Exists(path))
        {
            return new(null, null, null, null, null, false, [], "result.trx was not written.");
        }
        try
        {
            XDocument document = XDocument.Load(path);
            // Elements are looked up in the root's own namespace, so both namespaced and plain
            // files match.
            XNamespace ns = document.Root?.Name.Namespace ?? XNamespace.None;
            XElement? summary = document.Root?.Element(ns + "ResultSummary");
            XElement? counters = summary?.Element(ns + "Counters");
            if (counters is null)
            {
                return new(null, null, null, null, null, false, [], "result.trx has no counters.");
            }
            // NumberStyles.None accepts digits only, so a missing, signed or padded attribute
            // counts as unknown rather than zero.
            int? Count(string name) => int.TryParse((string?)counters.Attribute(name), NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : null;
            int? total = Count("total");
            int? passed = Count("passed");
            // Errors, timeouts and aborts count as failures only when "failed" itself is present:
            // failed 2, error 1 and no timeout gives 3.
            int? failed = Count("failed") is { } failures ? failures + (Count("error") ?? 0) + (Count("timeout") ?? 0) + (Count("aborted") ?? 0) : null;
            int? skipped = Count("notExecuted");
            // The remainder is clamped at zero and known only when all four counts are: total 10,
            // passed 6, failed 2 and skipped 1 gives 1.
            int? notRun = total is { } all && passed is { } ok && failed is { } bad && skipped is { } skip
                ? Math.Max(0, all - ok - bad - skip)
                : null;
            // The fully qualified name comes from the test's definition; the result names only the method.
            Dictionary<string, string> names = new(StringComparer.Ordinal);
            foreach (XElement test in document.Descendants(ns + "UnitTest"))
            {
                XElement? method = test.Element(ns + "TestMethod");
                if ((string?)test.Attribute("id") is { } id && method is not null)
                {
                    names[id] = (string?)method.Attribute("className") + "." + (string?)method.Attribute("name");
                }
            }
            List<TestFailure> failing = [];
            // Only the first MaxFailures results with outcome "Failed", in document order, are
            // kept.
            foreach (XElement result in document.Descendants(ns + "UnitTestResult").Where(result => (string?)result.Attribute("outcome") == "Failed").Take(MaxFailures))
            {
                XElement? error = result.Element(ns + "Output")?.Element(ns + "ErrorInfo");
                string testName = (string?)result.Attribute("testName") ?? string.Empty;
                failing.Add(new TestFailure(
                    (string?)result.Attribute("testId") is { } id && names.TryGetValue(id, out string? name) && !testName.Contains('.') ? name : testName,
                    ((string?)error?.Element(ns + "Message") ?? string.Empty).Trim(),
                    ((string?)error?.Element(ns + "StackTrace") ?? string.Empty).Trim()));
            }
            // summary cannot be null here, because counters was found inside it.
            string? outcome = (string?)summary!.Attribute("outcome");
            // An aborted or errored run may have stopped before every test was recorded.
            bool complete = total is not null && outcome is not ("Aborted" or "Error" or "InProgress" or "Pending");
            return new(passed, failed, skipped, notRun, total, complete, failing, complete ? null : $"The test run ended {outcome ?? "without an outcome"}.");
        }
        catch (Exception exception) when (exception is XmlException or IOException or UnauthorizedAccessException)
        {
            return new(null, null, null, null, null, false, [], "result.trx could not be read: " + exception.Message);
        }
    }

    /// <summary>The source file and line of the first stack frame that names one.</summary>
    internal static (string? Path, int? Line) Location(string stackTrace)
    {
        Match frame = FrameLocation().Match(stackTrace);
        return frame.Success
            ? (frame.Groups["path"].Value, int.Parse(frame.Groups["line"].Value, CultureInfo.InvariantCulture))
            : (null, null);
    }

    [GeneratedRegex(@" in (?<path>.+?):line (?<line>\d+)", RegexOptions.CultureInvariant)]
    private static partial Regex FrameLocation();
}
