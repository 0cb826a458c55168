/*
 * Checks desktop action requests, compares an expected label with the label found at a click point
 * in a JSON element tree, and combines route outcomes into one input state. Validate returns a
 * user-facing message for the first rule an action breaks, or null when it passes. PointLabel
 * parses the tree, walks it with Search to find the label under the point, and passes that label
 * to Compare. Label and Field pick the text taken from each node.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Validation, comparison, mapping and outcome rules for host-mediated Desktop.</summary>
internal static class DesktopReports
{
    /// <summary>
    /// Builds an observation that carries only the given application, window, code and message,
    /// with input state Available and every list empty.
    /// </summary>
    internal static DesktopObservation Failure(string code, string message, DesktopApplication? application = null,
        string? window = null) => new(application, window, DesktopInputState.Available, [], null, null, [], [],
        null, code, message);

    internal static string? Validate(DesktopAction action)
    {
        // Rules are checked in order and only the first failure is reported; read needs no further
        // fields.
        if (action.Action is not ("read" or "move" or "click" or "type" or "scroll" or "key"))
            return "That action is not supported.";
        // Move and click always need both coordinates, but scroll needs them only once either is
        // given. For example, a scroll with X 5 and no Y fails here, while a scroll with neither
        // moves on to the delta check.
        if ((action.Action is "move" or "click" || action.Action == "scroll" && (action.X.HasValue || action.Y.HasValue))
            && (!action.X.HasValue || !action.Y.HasValue || !double.IsFinite(action.X.Value) || !double.IsFinite(action.Y.Value)))
            return "Finite x and y are required.";
        if (action.Action == "type" && action.Text is null)
            return "Text is required.";
        if (action.Action == "scroll" && (action.Delta is not { } delta || !double.IsFinite(delta)))
            return "A finite scroll delta is required.";
        if (action.Action == "click" && action.Button is not null && action.Button is not ("left" or "middle" or "right"))
            return "That mouse button is not supported.";
        // A missing count passes, while 0 or 4 fail.
        if (action.Action == "click" && action.ClickCount is not null and not (1 or 2 or 3))
            return "A click count of 1, 2 or 3 is required.";
        if (action.Action == "key" && action.Key is not ("return" or "tab"
            or "home" or "end" or "pageup" or "pagedown" or "left" or "right" or "up" or "down"))
            return "That key is not supported.";
        return null;
    }

    /// <summary>
    /// The range is half-open, so with width 800 an X of 800 is outside. A missing coordinate
    /// compares false and is never reported.
    /// </summary>
    internal static string? OutsideImage(DesktopAction action, double width, double height)
        => action.X < 0 || action.Y < 0 || action.X >= width || action.Y >= height
            ? "The requested point is outside the window image and is passed through unchanged." : null;

    /// <summary>
    /// Returns the first non-empty of title, description and value, or null when all three are null
    /// or empty.
    /// </summary>
    internal static string? Label(string? title, string? description, string? value) => !string.IsNullOrEmpty(title)
        ? title : !string.IsNullOrEmpty(description) ? description : string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// No expectation gives null. Otherwise an ordinal, case-sensitive check gives match or
    /// mismatch, or unavailable when nothing was observed.
    /// </summary>
    internal static DesktopLabelComparison? Compare(string? expected, string? observed)
        => expected is null ? null : new DesktopLabelComparison(expected, observed,
            observed is null ? "unavailable" : string.Equals(expected, observed, StringComparison.Ordinal) ? "match" : "mismatch");

    internal static DesktopLabelComparison? PointLabel(DesktopAction action, string? tree)
    {
        // Only clicks that carry an expected label get a comparison.
        if (action.Action is not "click" || action.ExpectedLabel is null) return null;
        string? observed = null;
        // A null tree leaves observed null, which Compare reports as unavailable.
        if (tree is { } value)
        {
            using var document = JsonDocument.Parse(value);
            Search(document.RootElement, action.X, action.Y, ref observed);
        }
        return Compare(action.ExpectedLabel, observed);
    }

    /// <summary>
    /// Blocked outranks Unavailable, which outranks Available; an empty sequence yields Available.
    /// </summary>
    internal static DesktopInputState State(IEnumerable<DesktopRouteAttempt> routes) =>
        routes.Any(r => r.InputState == DesktopInputState.Blocked) ? DesktopInputState.Blocked
        : routes.Any(r => r.InputState == DesktopInputState.Unavailable) ? DesktopInputState.Unavailable
        : DesktopInputState.Available;

    private static void Search(JsonElement node, double? x, double? y, ref string? observed)
    {
        // A node is hit when the point lies in its half-open box, from x to x plus width and from
        // y to y plus height. With a null coordinate, no node is hit.
        if (node.TryGetProperty("x", out var ox) && node.TryGetProperty("y", out var oy)
            && node.TryGetProperty("width", out var width) && node.TryGetProperty("height", out var height)
            && x >= ox.GetDouble() && x < ox.GetDouble() + width.GetDouble()
            && y >= oy.GetDouble() && y < oy.GetDouble() + height.GetDouble())
            observed = Label(Field(node, "name"), null, Field(node, "value"));
        // Children are searched after their parent, so the last hit in document order decides the
        // label.
        if (node.TryGetProperty("children", out var children))
            foreach (var child in children.EnumerateArray()) Search(child, x, y, ref observed);
    }

    /// <summary>
    /// Non-string values such as numbers give null rather than text.
    /// </summary>
    internal static string? Field(JsonElement node, string name) => node.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
