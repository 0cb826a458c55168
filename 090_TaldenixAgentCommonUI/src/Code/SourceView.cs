using System;
using System.Collections.Generic;
using Avalonia.Controls;
using AvaloniaEdit;

namespace Taldenix.Agent.Common.UI.Code;

/// <summary>
/// A read-only view of one file's text with line numbers, with find (matches counted and walked
/// in order) and a jump to a line.
/// </summary>
public sealed class SourceView : UserControl
{
    private readonly TextEditor editor = CodeEditors.Create(lineNumbers: true);
    private readonly List<int> matches = [];
    private string query = string.Empty;

    public SourceView() => Content = editor;

    public string Text
    {
        get => editor.Document.Text;
        set
        {
            editor.Document.Text = value ?? string.Empty;
            // Matches of the old text no longer hold; the query is searched again.
            if (query.Length > 0) Find(query);
        }
    }

    /// <summary>The language the text is in, as the file viewer names it.</summary>
    public string? Language { get; set; }

    /// <summary>The 1-based number of the selected match, or 0 when there is none.</summary>
    public int CurrentMatch { get; private set; }

    /// <summary>Finds every occurrence, ignoring case, selects the first and returns how many there are.</summary>
    public int Find(string text)
    {
        query = text ?? string.Empty;
        matches.Clear();
        var content = editor.Document.Text;
        for (var at = query.Length == 0 ? -1 : content.IndexOf(query, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = content.IndexOf(query, at + query.Length, StringComparison.OrdinalIgnoreCase))
            matches.Add(at);
        CurrentMatch = 0;
        if (matches.Count > 0) Select(1);
        else editor.TextArea.ClearSelection();
        return matches.Count;
    }

    public void FindNext()
    {
        if (matches.Count > 0) Select(CurrentMatch % matches.Count + 1);
    }

    public void FindPrevious()
    {
        if (matches.Count > 0) Select(CurrentMatch <= 1 ? matches.Count : CurrentMatch - 1);
    }

    /// <summary>Scrolls to a 1-based line and puts the caret on it.</summary>
    public void GoToLine(int line)
    {
        var number = Math.Clamp(line, 1, Math.Max(1, editor.Document.LineCount));
        editor.TextArea.Caret.Line = number;
        editor.ScrollToLine(number);
    }

    private void Select(int match)
    {
        CurrentMatch = match;
        var offset = matches[match - 1];
        editor.Select(offset, query.Length);
        var location = editor.Document.GetLocation(offset);
        editor.ScrollTo(location.Line, location.Column);
    }
}
