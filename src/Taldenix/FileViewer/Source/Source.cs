/*
 * Supplies a text viewer addon that creates a SourceFileView over the content and, on update,
 * reuses that view in place, returning false when the view is another type or holds no text. Find
 * calls pass through to the inner SourceView.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Code;
using Taldenix.FileViewer.Contracts;
using System;

namespace Taldenix.FileViewer.Source;

public sealed class SourceAddon : IFileViewerAddon
{
   public ViewerDescriptor Descriptor { get; } = new("source", "Source");
   public Control CreateView(ViewerContext context) => new SourceFileView(context);
   public bool Update(Control view, ViewerContext context) => view is SourceFileView source && source.Show(context);
}

internal sealed class SourceFileView : UserControl, IFileFind
{
   private readonly SourceView? source;
   private int? target;
   public SourceFileView(ViewerContext context)
   {
      // Without text content, source stays null, so Show returns false and Find returns 0.
      TextContent? content = context.Content; if (content is null) return;
      source = new() { Text = content.Text, Language = context.LanguageHint };
      AutomationProperties.SetName(source, "Source"); GoTo(context.TargetLine, content); Content = source;
   }
   public int CurrentMatch => source?.CurrentMatch ?? 0;
   public int Find(string query) => source?.Find(query) ?? 0;
   public void FindNext() => source?.FindNext(); public void FindPrevious() => source?.FindPrevious();
   public bool Show(ViewerContext context)
   {
      if (source is null || context.Content is not { } content) return false;
      if (source.Text != content.Text) source.Text = content.Text;
      if (source.Language != context.LanguageHint) source.Language = context.LanguageHint;
      // Compared with the last requested line, so a refresh with the same target leaves the view
      // where it is.
      if (context.TargetLine != target) GoTo(context.TargetLine, content);
      return true;
   }
   private void GoTo(int? line, TextContent current) { target = line; source!.GoToLine(Math.Clamp(line ?? 1, 1, Math.Max(1, current.Lines.Count))); }
}
