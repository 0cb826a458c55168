/*
 * Toggles a tool row between full text selection with a context menu on its header while
 * collapsed, and pass-through selection with no menu while expanded, re-applying whenever the
 * expander's IsExpanded changes.
 */
using Avalonia;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Common.UI.Transcript;

internal static class TranscriptMarks
{
    internal static void ToolRow(Control title, Control header, Expander row)
    {
        var collapsed = RowCopy.Menu(title);
        void Apply()
        {
            TextSelection.SetMode(title, row.IsExpanded ? TextSelectionMode.SelectablePassThrough : TextSelectionMode.Selectable);
            header.ContextMenu = row.IsExpanded ? null : collapsed;
        }
        // Applied once up front so the initial expanded state is reflected before any change event
        // fires.
        Apply();
        row.PropertyChanged += (_, args) =>
        {
            if (args.Property != Expander.IsExpandedProperty) return;
            Apply();
        };
    }
}
