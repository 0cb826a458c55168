/*
 * Builds a collapsible transcript card for one tool call. The constructor creates a header row
 * with a status dot, a trimmed title and a status chip, places it in an Expander whose content is
 * the body stack, and then hands the item to Show. Show can be called again with a newer item. It
 * switches the state class, title and chip, then passes input, error and output to Set. Set
 * creates each labeled block once and keeps the visible blocks in Input, Error, Output order.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Common.Markdown;
using Button = Avalonia.Controls.Button;
using Expander = Avalonia.Controls.Expander;
using Panel = Avalonia.Controls.Panel;
using StackPanel = Avalonia.Controls.StackPanel;
using TextBlock = Avalonia.Controls.TextBlock;
using ToolTip = Avalonia.Controls.ToolTip;
using UserControl = Avalonia.Controls.UserControl;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>
/// A tool call. Expanders collapse by default; the summary row names the call,
/// status dot, and status chip. Input, error and output are plain selectable text.
/// </summary>
public sealed class ToolCallCard : UserControl
{
    /// <summary>
    /// State class names toggled on the expander. They must match the strings Show's switch
    /// produces so that each call clears the other two.
    /// </summary>
    private static readonly string[] States = ["running", "error", "success"];

    private readonly Expander expander;
    private readonly TextBlock chip = new();
    private readonly FileLinkText name;
    private readonly StackPanel body = new() { Spacing = 8 };
    /// <summary>
    /// Slots 0 (input), 1 (error) and 2 (output) stay null until their first non-empty text. A
    /// block is kept after it is removed from the body, so showing it again reuses the same
    /// controls.
    /// </summary>
    private readonly (StackPanel Pane, TextBlock Text)?[] blocks = new (StackPanel, TextBlock)?[3];
    /// <summary>
    /// Item last applied by Show, or null before the constructor's first call.
    /// </summary>
    private ToolCallItem? shown;

    public ToolCallCard(ToolCallItem item, TranscriptContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        name = new FileLinkText(context.Links, context.OpenLink)
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var dot = new Border { Width = 8, Height = 8, CornerRadius = new(4), VerticalAlignment = VerticalAlignment.Center };
        dot.Classes.Add("tool-call-dot");
        name.Classes.Add("tool-call-name");
        var chipBadge = new Border { Child = chip, VerticalAlignment = VerticalAlignment.Center };
        chipBadge.Classes.Add("tool-call-chip");
        var summary = new DockPanel();
        DockPanel.SetDock(dot, Dock.Left);
        DockPanel.SetDock(chipBadge, Dock.Right);
        summary.Children.Add(dot);
        summary.Children.Add(chipBadge);
        // Added last so that DockPanel's default last-child fill gives the title the space left
        // between the dot and the chip.
        summary.Children.Add(name);
        expander = new Expander { Header = summary, Content = body, HorizontalAlignment = HorizontalAlignment.Stretch };
        expander.Classes.Add("tool-call-card");
        TranscriptMarks.ToolRow(name, summary, expander);
        Content = expander;
        Show(item);
    }

    /// <summary>Applies the given card state (only when it is new).</summary>
    public void Show(ToolCallItem item)
    {
        // Records compare by value, so an item whose fields all match the previous one returns
        // without touching any control.
        if (item == shown) return;
        shown = item;
        var state = item.Status switch { ToolCallStatus.Running => "running", ToolCallStatus.Error => "error", _ => "success" };
        // Classes.Set adds the matching class and removes the others, leaving exactly one state
        // class on the expander.
        foreach (var known in States) expander.Classes.Set(known, known == state);
        name.Value = item.Title;
        ToolTip.SetTip(name, item.Title);
        chip.Text = item.Status switch { ToolCallStatus.Running => "Running", ToolCallStatus.Error => "Error", _ => "Done" };
        // The error block appears only for Error status with non-empty error text, and output is
        // then hidden. If the status is Error but the error text is empty, no error block is shown
        // and any output stays visible.
        var failed = item.Status == ToolCallStatus.Error && !string.IsNullOrEmpty(item.Error);
        Set(0, "Input", "tool-call-input", item.Input);
        Set(1, "Error", "tool-call-error", failed ? item.Error : null);
        Set(2, "Output", "tool-call-output", failed ? null : item.Output);
    }

    private void Set(int index, string title, string kind, string? text)
    {
        // Null or empty text removes the pane from the body but keeps it in its slot for reuse.
        if (string.IsNullOrEmpty(text))
        {
            if (blocks[index] is { } gone) body.Children.Remove(gone.Pane);
            return;
        }
        var parts = blocks[index] ??= Block(title, kind);
        // Skips the assignment when the text is unchanged, so an identical string is not re-laid
        // out.
        if (parts.Text.Text != text) parts.Text.Text = text;
        if (body.Children.Contains(parts.Pane)) return;
        // Counts the visible blocks with lower slots to find the insert position. For example,
        // with Input and Output showing, a new Error block (slot 1) counts only Input, so it is
        // inserted at 1, between them.
        var earlier = blocks.Take(index).Count(block => block is { } found && body.Children.Contains(found.Pane));
        body.Children.Insert(earlier, parts.Pane);
    }

    /// <summary>A labeled monospace block with its own copy action.</summary>
    private static (StackPanel Pane, TextBlock Text) Block(string title, string kind)
    {
        var content = new TextBlock { TextWrapping = TextWrapping.Wrap };
        content.Classes.Add("tool-call-text");
        ConversationText.In(content);
        // Declared before assignment so the click lambda can capture the button itself. The lambda
        // reads content.Text at click time, so it copies the current text.
        Button? copy = null;
        copy = Forms.Button("Copy", "ghost", () => CopyFeedback.CopyAsync(copy!, content.Text ?? ""),
            ButtonSize.ExtraSmall, toolTip: true);
        Avalonia.Automation.AutomationProperties.SetName(copy, $"Copy {title.ToLowerInvariant()}");
        var header = new DockPanel();
        DockPanel.SetDock(copy, Dock.Right);
        header.Children.Add(copy);
        header.Children.Add(Forms.Text(title, "tool-call-label"));
        var block = new Border { Child = content };
        block.Classes.Add("tool-call-block");
        var pane = new StackPanel { Spacing = 4 };
        pane.Classes.Add(kind);
        TextSelection.SetIsBlock(pane, true);
        pane.Children.Add(header);
        pane.Children.Add(block);
        return (pane, content);
    }
}
