/*
 * Shows a file's text as rendered Markdown inside a padded scroll viewer; if the context has no
 * content or the UI offers no Markdown view, the control stays empty and Show later reports false.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Plugin;
using Taldenix.FileViewer.Contracts;

namespace Taldenix.Agent.Plugins.FileViewer;

/// <summary>Rendered Markdown in a scrollable panel; an update replaces the text only when it changed.</summary>
internal sealed class MarkdownPreview : UserControl {
	readonly IMarkdownView? view;

	public MarkdownPreview(IPluginUi ui, ViewerContext context) {
		if (context.Content is not { } content)
			return;
		view = ui.CreateMarkdownView();
		if (view is null)
			return;
		view.Text = content.Text;
		view.Streaming = false;
		Content = new ScrollViewer {
			Content = view.Control,
			Padding = new Avalonia.Thickness(12, 8)
		};
	}

	/// <summary>
	/// Returning false tells the caller that this control cannot show the context, for example when
	/// it was built without a view.
	/// </summary>
	public bool Show(ViewerContext context) {
		if (view is null || context.Content is not { } content)
			return false;
		if (view.Text != content.Text)
			view.Text = content.Text;
		return true;
	}
}
