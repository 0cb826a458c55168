/*
 * Outcome of an open request: success flag plus an optional diagnostic, path and note.
 */
using Taldenix.FileViewer.Contracts;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed record OpenResult(bool Opened, string? Diagnostic = null, string? Path = null, string? Note = null);
