/*
 * Supplies the preview viewer: PDFs get a PdfPreview bound to the shared state and every other
 * file gets a MarkdownPreview. Update succeeds only for a MarkdownPreview that accepts the new
 * content, so a PDF view always returns false.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Pdf;
using Taldenix.Agent.Plugin;
using Taldenix.Common.Pdf;
using Taldenix.FileViewer.Contracts;
using System.Threading.Channels;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed class PreviewAddon(PluginContext plugin, FileViewerState state) : IFileViewerAddon {
	PluginContext plugin = plugin;
	FileViewerState state = state;
	public ViewerDescriptor Descriptor { get; } = new("preview", "Preview");

	public Control CreateView(ViewerContext context) =>
		PreviewKinds.Of(context.File.Path) == PreviewKind.Pdf
			? new PdfPreview(state, context, plugin.Ui)
			: new MarkdownPreview(plugin.Ui, context);

	public bool Update(Control view, ViewerContext context) =>
		view is MarkdownPreview markdown && markdown.Show(context);
}
