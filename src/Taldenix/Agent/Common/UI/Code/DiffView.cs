using System.Globalization;
using System.Text;
using Avalonia.Controls;

namespace Taldenix.Agent.Common.UI.Code;

/// <summary>
/// A read-only unified diff of two texts, or of hunks computed elsewhere: each hunk's "@@" header and its lines
/// marked " ", "+" or "-", with the find of <see cref="SourceView"/>.
/// </summary>
public sealed class DiffView : UserControl
{
    private readonly SourceView view = new() { Language = ".patch" };
    private string? oldText;
    private string? newText;

    public DiffView() => Content = view;

    /// <summary>The text before; null reads as empty.</summary>
    public string? OldText
    {
        get => oldText;
        set { oldText = value; Compare(); }
    }

    /// <summary>The text after; null reads as empty.</summary>
    public string? NewText
    {
        get => newText;
        set { newText = value; Compare(); }
    }

    /// <summary>The 1-based index of the selected match, 0 when there is none.</summary>
    public int CurrentMatch => view.CurrentMatch;

    public int Find(string query) => view.Find(query);

    public void FindNext() => view.FindNext();

    public void FindPrevious() => view.FindPrevious();

    /// <summary>Shows hunks as they are; an empty list shows that the texts are the same.</summary>
    public void ShowHunks(IReadOnlyList<DiffHunk> hunks)
    {
        StringBuilder text = new();
        foreach (DiffHunk hunk in hunks)
        {
            text.Append(CultureInfo.InvariantCulture, $"@@ -{hunk.OldStartLine},{hunk.OldCount} +{hunk.NewStartLine},{hunk.NewCount} @@\n");
            foreach (DiffLine line in hunk.Lines)
            {
                text.Append(line.Kind switch { DiffLineKind.Add => '+', DiffLineKind.Remove => '-', _ => ' ' }).Append(line.Text).Append('\n');
            }
        }
        view.Text = hunks.Count == 0 ? "No differences." : text.ToString();
    }

    private void Compare() => ShowHunks(TextDiff.Compute(TextLine.Split(oldText ?? string.Empty), TextLine.Split(newText ?? string.Empty)));
}
