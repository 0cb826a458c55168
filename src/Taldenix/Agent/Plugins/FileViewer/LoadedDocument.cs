/*
 * Bundles an open request with viewer context, viewer id, optional PDF and note.
 */
using Taldenix.FileViewer.Contracts;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed record LoadedDocument(FileOpenRequest Request, ViewerContext Context, string ViewerId, PdfLoad? Pdf=null, string? Note=null);
