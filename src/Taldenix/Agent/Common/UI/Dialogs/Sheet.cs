using System;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Common.UI.Icons;

namespace Taldenix.Agent.Common.UI.Dialogs;

/// <summary>
/// Every editing dialog in the host is built here: one place to set placement, size class, the close
/// control, the regional error boundary, and the dismissal guard, so the individual dialogs stop
/// re-declaring the same chrome. A sheet is a small overlaid dialog. The close
/// control answers through <see cref="RequestDismiss"/>, which consults <see cref="CanDismiss"/> first
/// and then runs <see cref="Dismissed"/> exactly once; nothing closes the dialog behind the user's back.
/// </summary>
public sealed class Sheet : IModal
{
    private readonly ModalLayer layer;
    private readonly Border view;
    private bool answered;
    private bool shown;

    /// <param name="size"><c>Compact</c> for quick choices — a short question with a small number of actions — <c>Medium</c> (the default) for save/view/validate or small two-part flows. The class drives the maximum width, never the content region's height, so a short dialog stays a short dialog at every size.</param>
    public Sheet(ModalLayer layer, string title, Control? content = null, string? description = null, Control? leading = null, Control? footer = null, string kind = "sheet", string targetName = "dialog", SurfaceScopeContext? scope = null, DialogSize size = DialogSize.Medium)
    {
        this.layer = layer;
        var heading = new StackPanel { Spacing = 4 };
        heading.Classes.Add("dialog-header");
        var titleText = new TextBlock { Text = title };
        titleText.Classes.Add("dialog-title");
        heading.Children.Add(titleText);
        // An empty description adds nothing, the same as null.
        if (description is not null && description.Length > 0)
        {
            var descriptionText = new TextBlock { Text = description, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            descriptionText.Classes.Add("dialog-description");
            heading.Children.Add(descriptionText);
        }
        // A leading control centres against the whole heading group, title and description, rather
        // than hanging off the title line alone.
        Control headerContent = heading;
        if (leading is not null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Classes.Add("dialog-header-row");
            row.Children.Add(leading);
            row.Children.Add(heading);
            headerContent = row;
        }

        var closeButton = new Button { Content = "✕" };
        closeButton.Classes.Add("dialog-close");
        closeButton.Click += (_, _) =>
        {
            RequestDismiss();
        };
        AutomationProperties.SetName(closeButton, "Close");

        var headerRow = new DockPanel();
        DockPanel.SetDock(closeButton, Dock.Right);
        headerRow.Children.Add(closeButton);
        // The close button is added first so DockPanel docks it right and the header fills the
        // rest.
        headerRow.Children.Add(headerContent);

        var surface = new DockPanel();
        DockPanel.SetDock(headerRow, Dock.Top);
        surface.Children.Add(headerRow);
        if (footer is not null)
        {
            footer.Classes.Add("dialog-footer");
            DockPanel.SetDock(footer, Dock.Bottom);
            // The footer is added before the body because DockPanel's last child fills the
            // remaining space.
            surface.Children.Add(footer);
        }

        // The body gets the leftover height, so a tall table inside it (Port Forwarding, the known
        // hosts list) scrolls inside the dialog rather than growing it past the window.
        surface.Children.Add(new ScrollViewer { Content = new UiRegion("Sheet " + title, () => content ?? new Panel()), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        var composition = new CompositionTarget { TargetName = targetName, Scope = scope ?? new SurfaceScopeContext(), Content = surface };
        composition.Classes.Add("dialog-composition-content");

        view = new Border { Child = composition, Focusable = true };
        // Kind may hold several space-separated style classes, e.g. "palette wide".
        view.Classes.AddRange(kind.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        view.Classes.Add(DialogSizes.StyleClass(size));
    }

    public Control View => view;

    public Func<Task>? Dismissed { get; init; }
    public Func<bool>? CanDismiss { get; init; }

    public void Show()
    {
        // Shows once: a dialog that is still open must not be stacked over itself.
        if (shown) return;
        shown = true;
        layer.Show(this);
    }

    /// <summary>The caller answered; its dismissal is a close now, not a question and not a cancel.</summary>
    public void Answered() => answered = true;

    /// <summary>Close without running <see cref="Dismissed"/> -- the caller already answered.</summary>
    public void Close()
    {
        // Close does not touch answered, so a sheet closed after Answered stays answered and later
        // dismissals are ignored.
        layer.Close(this);
        shown = false;
    }

    // One route for every way out, and exactly one answer: the answer ends it.
    public void RequestDismiss()
    {
        // Once answered, the request is a plain close of a sheet still open; while CanDismiss
        // returns false the request does nothing; a null CanDismiss allows it.
        if (answered) { if (shown) Close(); return; }
        if (CanDismiss?.Invoke() == false) return;
        // Set before Close so a second request arriving during the close does nothing.
        answered = true;
        Close();
        // The returned task is not awaited; Dismissed only starts once the sheet is already
        // closed.
        Dismissed?.Invoke();
    }
}
