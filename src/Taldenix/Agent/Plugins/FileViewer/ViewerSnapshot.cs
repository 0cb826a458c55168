/*
 * Immutable viewer state: loaded document, loading flag, error and revision number.
 */
namespace Taldenix.Agent.Plugins.FileViewer;

public sealed record ViewerSnapshot(
    LoadedDocument? Document = null,
    bool Loading = false,
    string? Error = null,
    long Revision = 0);
