/*
 * Shows one Git document in a panel: a header with a back button, title, version text and a find
 * toggle, an optional find row, a status strip, and a body holding a diff view, a source view or a
 * note that the file is absent. Show fills the header and picks the body from the document's
 * state. The find row drives whichever view is currently in the body through a Finder wrapper
 * built fresh on each search. The match count is stored between calls because stepping to another
 * match does not report a new count.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Navigation;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Taldenix.Agent.Common.UI.Code;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using static Taldenix.Agent.Common.UI.Controls.PanelParts;

namespace Taldenix.Agent.Plugins.Git;

internal sealed class GitDocumentView : UserControl
{
  private readonly TextBlock title = new()
  {
    TextTrimming = TextTrimming.CharacterEllipsis,
    VerticalAlignment = VerticalAlignment.Center,
    Margin = new Thickness(8, 0),
    Classes = { "panel-title" }
  };
  private readonly TextBlock versions = new()
  {
    Margin = new Thickness(0, 0, 8, 0),
    Classes = { "panel-detail" }
  };
  private readonly Button find;
  private readonly Border findRow = new()
  {
    IsVisible = false
  };
  private readonly TextBox query = new()
  {
    PlaceholderText = "Find"
  };
  private readonly TextBlock matches = new()
  {
    VerticalAlignment = VerticalAlignment.Center,
    Classes = { "panel-detail" }
  };
  private readonly TextBlock status = Status(string.Empty);
  private readonly ContentControl body = new();
  private readonly DiffView diff = new();
  private readonly SourceView source = new();
  private readonly TextBlock absent = Note(string.Empty);
  /// <summary>
  /// Last document passed to Show, used to tell whether a new call is for a different request.
  /// </summary>
  private GitDocumentShown? shown;
  /// <summary>
  /// Total matches from the last Find call, kept while stepping through them.
  /// </summary>
  private int count;

  internal GitDocumentView(Action back)
  {
    AutomationProperties.SetName(this, "Git document");
    foreach (var control in new TemplatedControl[] { diff, source })
    {
      control.Bind(TemplatedControl.FontSizeProperty, control.GetResourceObservable("font-size-code"));
      control.Bind(TemplatedControl.FontFamilyProperty, control.GetResourceObservable("font-code"));
    }

    var done = TextButton("‹ Back", "secondary", () =>
    {
      back();
      return Task.CompletedTask;
    });
    done.VerticalAlignment = VerticalAlignment.Center;
    find = IconButton(AppIcons.Search, "Find", ToggleFind);
    DockPanel.SetDock(done, Dock.Left);
    DockPanel.SetDock(find, Dock.Right);
    DockPanel.SetDock(versions, Dock.Right);
    var header = new DockPanel { Children = { done, find, versions, title } };
    var toolbar = Bar(header);

    query.Classes.Add("panel-search");
    AutomationProperties.SetName(query, "Find");
    // Each edit re-runs the search in the current body view, so the count follows the typed text.
    query.TextChanged += (_, _) => RunFind(view => view.Find(query.Text ?? string.Empty));
    query.KeyDown += (_, args) =>
    {
      if (args.Key == Key.Enter)
      {
        args.Handled = true;
        // Enter moves to the next match and Shift+Enter to the previous one; marking the event
        // handled keeps the text box from acting on the key.
        Step(args.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
      }
      else if (args.Key == Key.Escape)
      {
        args.Handled = true;
        CloseFind();
      }
    };
    var previous = IconButton(AppIcons.Chevron, "Previous match", () => Step(-1), 10, angle: -90);
    var next = IconButton(AppIcons.Chevron, "Next match", () => Step(1), 10, angle: 90);
    var close = IconButton(AppIcons.Close, "Close Find", CloseFind, 12);
    var position = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 6,
      Margin = new Thickness(6, 0, 0, 0),
      Children = { matches, previous, next, close }
    };
    DockPanel.SetDock(position, Dock.Right);
    findRow.Child = new DockPanel { Children = { position, query } };
    findRow.Classes.Add("panel-bar");
    var layout = new DockPanel();
    // The three strips dock to the top in this order, and the body, added last, fills the
    // remaining space.
    foreach (var strip in new Control[] { toolbar, findRow, status })
    {
      DockPanel.SetDock(strip, Dock.Top);
      layout.Children.Add(strip);
    }

    layout.Children.Add(body);
    Content = layout;
  }

  internal void Show(GitDocumentShown document)
  {
    ArgumentNullException.ThrowIfNull(document);
    // A repeat call for the same request keeps the find row open, while a different request closes
    // it; on the first call shown is null, so any request counts as different.
    if (shown?.Request != document.Request) CloseFind();
    shown = document;
    title.Text = document.Title;
    ToolTip.SetTip(title, document.FullPath);
    versions.Text = document.Loading ? string.Empty : document.Versions;
    // While loading, "Reading…" replaces any diagnostic, and the status strip stays hidden only
    // when there is neither.
    status.Text = document.Loading ? "Reading…" : document.Diagnostic;
    status.IsVisible = status.Text is not null;
    status.Classes.Set("error", !document.Loading && document.Diagnostic is not null);
    Control? content = null;
    // While loading or on a diagnostic, content stays null and the body is emptied.
    if (!document.Loading && document.Diagnostic is null)
    {
      // A request with an old version is a comparison and goes to the diff view; otherwise a
      // single version is shown.
      if (document.Request.Old is not null)
      {
        // Each text is assigned only when it differs, so a repeated Show with the same texts sets
        // nothing.
        if (diff.OldText != document.OldText) diff.OldText = document.OldText;
        if (diff.NewText != document.NewText) diff.NewText = document.NewText;
        content = diff;
      }
      else if (document.NewText is null)
      {
        // For a title of "Foo.cs" and a label of "main" this reads "Foo.cs is not in main.".
        absent.Text = string.Create(CultureInfo.InvariantCulture,
          $"{document.Title} is not in {document.NewLabel}.");
        content = absent;
      }
      else
      {
        if (source.Text != document.NewText) source.Text = document.NewText;
        if (source.Language != document.Language) source.Language = document.Language;
        content = source;
      }
    }

    if (!ReferenceEquals(body.Content, content)) body.Content = content;
    // Find has nothing to search in the absent note or an empty body.
    find.IsEnabled = content is DiffView or SourceView;
    // An open find row re-runs its query against the new content, so the count matches what is
    // shown.
    if (findRow.IsVisible) RunFind(view => view.Find(query.Text ?? string.Empty));
  }

  private void ToggleFind()
  {
    if (findRow.IsVisible)
    {
      CloseFind();
      return;
    }

    findRow.IsVisible = true;
    find.Classes.Add("active");
    matches.Text = "No matches";
    query.Focus();
  }

  private void CloseFind()
  {
    // Clears the view's search only when there was a query to clear.
    if (findRow.IsVisible && (query.Text?.Length ?? 0) > 0) RunFind(view => view.Find(string.Empty));
    findRow.IsVisible = false;
    find.Classes.Remove("active");
    query.Text = string.Empty;
  }

  /// <summary>
  /// Returns null, so RunFind keeps the stored count and refreshes only the current position.
  /// </summary>
  private void Step(int direction) => RunFind(view =>
  {
    if (direction < 0) view.FindPrevious();
    else view.FindNext();
    return null;
  });

  private void RunFind(Func<Finder, int?> step)
  {
    // The wrapper is rebuilt from whatever the body holds now; any other content means there is
    // nothing to search.
    Finder? finder = body.Content is DiffView diff
      ? new Finder(diff.Find, diff.FindNext, diff.FindPrevious, () => diff.CurrentMatch)
      : body.Content is SourceView source
        ? new Finder(source.Find, source.FindNext, source.FindPrevious, () => source.CurrentMatch)
        : null;
    if (finder is null) return;
    // For example, Find returning 5 stores 5; a later step returns null, the count stays 5, and
    // the text reads "2 of 5" when the view reports match 2.
    count = step(finder) ?? count;
    matches.Text = count == 0 ? "No matches" : string.Create(CultureInfo.InvariantCulture,
      $"{finder.Current()} of {count}");
  }

  private sealed record Finder(Func<string, int> Find, Action FindNext,
    Action FindPrevious, Func<int> Current);
}
