/*
 * Viewer plug-in contract: Descriptor identifies it, CreateView builds a control, and Update
 * reapplies context to an existing one.
 */
using Avalonia.Controls;
using Taldenix.Agent.Sdk;

namespace Taldenix.FileViewer.Contracts;

public interface IFileViewerAddon
{
    ViewerDescriptor Descriptor { get; }
    Control CreateView(ViewerContext context);
    bool Update(Control view, ViewerContext context);
}
