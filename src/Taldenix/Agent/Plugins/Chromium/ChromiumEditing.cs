/*
 * Builds JavaScript snippets that read and change the page's selection, and parses their JSON
 * results. Each script places the shared Fields helpers inside an immediately invoked function, so
 * field detection and selection reading are the same in every script. ReadSelection parses the
 * object SelectionScript returns, and ReadPoint parses the one from PointScript.
 */
using System.Globalization;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Chromium;

internal static class ChromiumEditing
{
    /// <summary>
    /// Textareas and text-like input types count as fields, with a missing type treated as text. A
    /// field's selection comes from selectionStart and selectionEnd, and password fields always
    /// report empty text. Elsewhere the window selection is used, and editable is true only for a
    /// contentEditable focus.
    /// </summary>
    private const string Fields = """
        const textual = new Set(['text', 'search', 'url', 'tel', 'password', 'email', 'number']);
        const field = e => !!e && (e.tagName === 'TEXTAREA' || (e.tagName === 'INPUT' && textual.has((e.type || 'text').toLowerCase())));
        const selection = () => {
          const e = document.activeElement;
          if (field(e)) {
            let text = '';
            try { text = e.type === 'password' ? '' : e.value.substring(e.selectionStart ?? 0, e.selectionEnd ?? 0); } catch { text = ''; }
            return { text, editable: true };
          }
          return { text: String(window.getSelection() ?? ''), editable: !!(e && e.isContentEditable) };
        };
        """;

    /// <summary>
    /// Returns an object with text and editable, the shape ReadSelection expects.
    /// </summary>
    internal const string SelectionScript =
        "(() => {" + Fields + "return selection(); })()";

    /// <summary>
    /// Selects all text in a focused field, or the whole contents of a contentEditable focus, and
    /// otherwise falls back to the document's selectAll command.
    /// </summary>
    internal const string SelectAllScript =
        "(() => {" + Fields + """
        const e = document.activeElement;
        if (field(e)) { e.select(); return null; }
        if (e && e.isContentEditable) {
          const range = document.createRange();
          range.selectNodeContents(e);
          const chosen = window.getSelection();
          chosen.removeAllRanges();
          chosen.addRange(range);
          return null;
        }
        document.execCommand('selectAll');
        return null;
        })()
        """;

    internal const string DeleteSelectionScript = "(() => { document.execCommand('delete'); return null; })()";

    /// <summary>
    /// Coordinates are formatted with the invariant culture, so 12.5 stays 12.5 instead of 12,5
    /// under a decimal-comma locale. The script walks up from the element at the point and reports
    /// editable when any ancestor is a field or contentEditable.
    /// </summary>
    internal static string PointScript(double x, double y) =>
        "(() => {" + Fields + $$"""
        let at = document.elementFromPoint({{x.ToString(CultureInfo.InvariantCulture)}}, {{y.ToString(CultureInfo.InvariantCulture)}});
        let editable = false;
        for (; at; at = at.parentElement) if (field(at) || at.isContentEditable) { editable = true; break; }
        return { editable, selected: selection().text.length > 0 };
        })()
        """;

    /// <summary>
    /// Throws if the text or editable property is missing; a null text reads as an empty string.
    /// </summary>
    internal static (string Text, bool Editable) ReadSelection(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return (document.RootElement.GetProperty("text").GetString() ?? string.Empty,
            document.RootElement.GetProperty("editable").GetBoolean());
    }

    /// <summary>
    /// Throws if editable or selected is missing or is not a boolean.
    /// </summary>
    internal static (bool Editable, bool Selected) ReadPoint(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return (document.RootElement.GetProperty("editable").GetBoolean(),
            document.RootElement.GetProperty("selected").GetBoolean());
    }
}
