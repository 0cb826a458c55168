/*
 * Defines the immutable records the browser UI renders and the mutable node they describe.
 * BrowserShown holds only the root rows, and each BrowserRow nests its own children. BrowserRow
 * repeats BrowserNode's fields except Ancestors and Watch. Code in this assembly can change a
 * node's expanded state, children, error and watch in place.
 */
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugins.Shared;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.FileViewer;

/// <summary>Root-only immutable projection of a browser.</summary>
public sealed record BrowserShown(
    bool Selected,
    string? Error,
    ShownList<BrowserRow> Roots)
{
    /// <summary>
    /// Shared empty state: nothing selected, no error and no root rows.
    /// </summary>
    public static BrowserShown None { get; } = new(
        Selected: false,
        Error: null,
        Roots: ShownList<BrowserRow>.Empty);
}

/// <summary>Immutable UI projection of one browser node.</summary>
public sealed record BrowserRow(
    string Path,
    string Name,
    bool Directory,
    bool Allowed,
    bool Expanded,
    string? Error,
    ShownList<BrowserRow> Children);

internal sealed class BrowserNode
{
    public BrowserNode(
        string path,
        string name,
        bool directory,
        bool allowed,
        IReadOnlyList<string> ancestors)
    {
        Path = path;
        Name = name;
        Directory = directory;
        Allowed = allowed;
        Ancestors = ancestors;
        // A new node starts with no children, is not expanded and has no error.
        Children = [];
    }

    public string Path { get; }
    public string Name { get; }
    public bool Directory { get; }
    public bool Allowed { get; }
    public IReadOnlyList<string> Ancestors { get; }
    public bool Expanded { get; internal set; }
    public IReadOnlyList<BrowserNode> Children { get; internal set; }
    public string? Error { get; internal set; }
    /// <summary>
    /// PathWatch is IAsyncDisposable, so code that replaces or drops it must dispose it to stop its
    /// refresh loop.
    /// </summary>
    internal PathWatch? Watch { get; set; }
}
