/*
 * Names the two preview forms, Markdown and PDF, with fixed values.
 */
namespace Taldenix.Agent.Plugins.FileViewer;

public enum PreviewKind
{
    Markdown = 0,
    Pdf = 1,
}
