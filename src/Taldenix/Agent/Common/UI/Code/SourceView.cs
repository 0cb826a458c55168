using System;
using System.Collections.Generic;
using Avalonia.Controls;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;

namespace Taldenix.Agent.Common.UI.Code;

/// <summary>
/// A read-only source text with line numbers, highlighted by its language (a file extension such
/// as ".json"), with plain-text find and go-to-line.
/// </summary>
public sealed class SourceView : UserControl
{
	private readonly TextEditor editor = CodeEditors.Create(lineNumbers: true);
	private readonly List<int> matches = [];
	private string query = string.Empty;
	private string? language;

	public SourceView() => Content = editor;

	public string Text
	{
		get => editor.Document.Text;
		set { editor.Document.Text = value ?? string.Empty; Find(query); }
	}

	public string? Language
	{
		get => language;
		set
		{
			language = value;
			editor.SyntaxHighlighting = string.IsNullOrEmpty(value) ? null
				: HighlightingManager.Instance.GetDefinitionByExtension(value.StartsWith('.') ? value : "." + value);
		}
	}

	/// <summary>The 1-based index of the selected match, 0 when there is none.</summary>
	public int CurrentMatch { get; private set; }

	/// <summary>Finds every case-insensitive occurrence, selects the first and returns the count.</summary>
	public int Find(string query)
	{
		this.query = query ?? string.Empty;
		matches.Clear();
		var text = editor.Document.Text;
		if (this.query.Length > 0)
			for (var at = text.IndexOf(this.query, StringComparison.OrdinalIgnoreCase); at >= 0;
			     at = text.IndexOf(this.query, at + this.query.Length, StringComparison.OrdinalIgnoreCase))
				matches.Add(at);
		CurrentMatch = 0;
		if (matches.Count > 0) Select(1);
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

	public void GoToLine(int line)
	{
		var number = Math.Clamp(line, 1, Math.Max(1, editor.Document.LineCount));
		editor.TextArea.Caret.Line = number;
		editor.ScrollToLine(number);
	}

	private void Select(int match)
	{
		CurrentMatch = match;
		var at = matches[match - 1];
		editor.Select(at, query.Length);
		var line = editor.Document.GetLineByOffset(at).LineNumber;
		editor.ScrollToLine(line);
	}
}
