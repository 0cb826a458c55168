using Taldenix.Agent.Host.AgenticTools.Common;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Plugins.BuildTool;

internal static class BuildInputs
{
    /// <summary>
    /// A null argument is accepted as "not given"; a leading "-" is refused so a value cannot be
    /// read as an option.
    /// </summary>
    public static ToolDiagnostic? Argument(string field, string? value)
    {
        return value is null
            || (value.Length > 0 && !value.StartsWith('-') && !HasBreak(value))
            ? null
            : ToolErrors.InvalidInput(field, "must be non-empty, must not start with -, and must not hold a line break");
    }

    public static ToolDiagnostic? Selection(JsonElement input, out TestSelection selection, out JsonNode json)
    {
        // The assignment only satisfies the out parameter; callers must use selection only when no
        // diagnostic comes back.
        selection = null!;
        var element = input.GetProperty("selection");
        json = JsonNode.Parse(element.GetRawText())!;
        switch (ToolFields.Text(element, "kind"))
        {
            case "names":
                var names = ToolFields.Texts(element, "testNames");
                // Only line breaks and NUL are checked here; emptiness is not tested, though the
                // message states it.
                if (names.Any(HasBreak))
                {
                    return ToolErrors.InvalidInput("selection.testNames", "must hold non-empty test names without line breaks");
                }

                selection = new TestNames(names);
                return null;
            case "traits":
                var traits = element.GetProperty("traits").EnumerateArray()
                    .Select(trait => new KeyValuePair<string, string>(
                        ToolFields.Text(trait, "traitName"), ToolFields.Text(trait, "value"))).ToList();
                // Trait names and values are both checked for line breaks and NUL.
                if (traits.Any(pair => HasBreak(pair.Key) || HasBreak(pair.Value)))
                {
                    return ToolErrors.InvalidInput("selection.traits.value", "must be non-empty without line breaks");
                }

                selection = new TestTraits(traits);
                return null;
            case "filter":
                var filter = ToolFields.Text(element, "filter");
                if (HasBreak(filter))
                {
                    return ToolErrors.InvalidInput("selection.filter", "must be a filter without line breaks");
                }

                selection = new TestFilter(filter);
                return null;
            case "all":
                selection = new AllTests();
                return null;
            default:
                // Reaching this means the input got past schema validation with an unknown kind.
                throw new UnreachableException("The selection schema lists only names, traits, filter and all.");
        }
    }

    /// <summary>
    /// True when the value holds CR, LF or NUL, any of which could split or cut a command line.
    /// </summary>
    private static bool HasBreak(string value)
    {
        return value.Contains('\n', StringComparison.Ordinal)
            || value.Contains('\r', StringComparison.Ordinal)
            || value.Contains('\0', StringComparison.Ordinal);
    }
}
