/*
 * Keeps a directory tree for the selected session's workspace and publishes it as a BrowserShown
 * snapshot, raising Changed only when the snapshot differs. Every operation and watcher callback
 * takes the single-slot gate, changes nodes, then runs Publish and Release in its finally block. A
 * revision counter and the selection token source let a newer selection or disposal cancel or
 * discard older work. Expanded paths are remembered per FileOrigin, so reselecting a session or
 * reloading a directory reopens what was open.
 */
using System.Collections.Concurrent;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugins.Shared;
using Taldenix.Agent.Sdk;
using Taldenix.FileViewer.Contracts;
using Taldenix.FileViewer.Source;
using FileEntry = Taldenix.Agent.Sdk.FileEntry;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed class BrowserModel : IAsyncDisposable
{
    public BrowserModel(IFileAccess files)
    {
        access = files;
        Shown = BrowserShown.None;
        Roots = Array.Empty<BrowserNode>();
    }

    public event Action? Changed;
    /// <summary>
    /// expanded outlives selections; selection is replaced on every reset and linked to the
    /// caller's token.
    /// </summary>
    private IFileAccess access; private readonly SemaphoreSlim gate = new(1); private readonly Dictionary<FileOrigin,HashSet<string>> expanded = new(); private CancellationTokenSource selection = new(); private IFileScope? scope; private IReadOnlyList<string> rootPaths = Array.Empty<string>(); private long revision; private bool disposed;
    public BrowserShown Shown { get; private set; } private FileOrigin? Origin { get; set; } private IReadOnlyList<BrowserNode> Roots { get; set; } private string? Error { get; set; }

    /// <summary>
    /// Revision is taken before waiting on gate, so a SelectAsync started meanwhile makes the
    /// post-snapshot check fail and leaves roots empty. A null session only resets. A missing scope
    /// and I/O, access or disposal failures become Error text instead of exceptions.
    /// </summary>
    public async Task SelectAsync(SessionSelection current, CancellationToken cancellationToken)
    { long operation = Interlocked.Increment(ref revision); await gate.WaitAsync(cancellationToken).ConfigureAwait(false); try { if(disposed)return; await ResetAsync(cancellationToken).ConfigureAwait(false); var session = current.Session; if(session is null)return; scope = await access.ForSessionAsync(session.Id, selection.Token).ConfigureAwait(false); if(scope is null){Error="Workspace unavailable.";return;} var snapshot = await scope.GetSnapshotAsync(selection.Token).ConfigureAwait(false); if(operation!=revision)return; await ShowRootsAsync(new ConversationFileOrigin(session.ProjectId,new ConversationOwner(session.Id)), snapshot.Roots.Select(root=>root.Path).ToArray()).ConfigureAwait(false);} catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested||selection.IsCancellationRequested){} catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ObjectDisposedException){Error=ex.Message;} finally{Release(Publish());}}
    /// <summary>
    /// Cancels the old token before releasing root watches so pending reloads stop; displayed state
    /// is cleared but expanded sets are kept.
    /// </summary>
    private async Task ResetAsync(CancellationToken cancellationToken)
    { await selection.CancelAsync().ConfigureAwait(false); foreach(var root in Roots)await ReleaseAsync(root).ConfigureAwait(false); selection.Dispose(); selection=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); Roots=Array.Empty<BrowserNode>(); Origin=null; rootPaths=Array.Empty<string>(); scope=null; Error=null; }
    /// <summary>
    /// Roots are always allowed directories without ancestors; only those expanded earlier for this
    /// origin reopen, and ReloadAsync reopens their remembered children.
    /// </summary>
    private async Task ShowRootsAsync(FileOrigin origin, IReadOnlyList<string> roots)
    { Origin=origin; rootPaths=roots; Roots=roots.Select(root=>new BrowserNode(root,root,true,true,Array.Empty<string>())).ToArray(); if(!expanded.ContainsKey(origin))expanded[origin]=new(); foreach(var root in Roots) if(expanded[origin].Contains(root.Path))await ExpandCoreAsync(root,selection.Token).ConfigureAwait(false); }
    /// <summary>
    /// Only nodes under expanded parents can be found. Closing forgets the path and disposes
    /// subtree watches but keeps the children, which Row then hides.
    /// </summary>
    public async Task ToggleAsync(string path, bool open)
    { await gate.WaitAsync().ConfigureAwait(false); try{if(scope is null||Origin is null)return; var node=Find(Roots,path); if(node is null||!node.Allowed)return; if(!open){node.Expanded=false;expanded[Origin].Remove(node.Path);await ReleaseAsync(node).ConfigureAwait(false);return;} expanded[Origin].Add(node.Path); await ExpandCoreAsync(node,selection.Token).ConfigureAwait(false);}catch(OperationCanceledException) when(selection.IsCancellationRequested){}finally{Release(Publish());}}
    public async Task RefreshAsync()
    { await gate.WaitAsync(selection.Token).ConfigureAwait(false); try{foreach(var root in Roots.Where(root=>root.Expanded))await RefreshTreeAsync(root,selection.Token).ConfigureAwait(false);}catch(OperationCanceledException) when(selection.IsCancellationRequested){}finally{Release(Publish());}}
    private async Task RefreshTreeAsync(BrowserNode node, CancellationToken cancellationToken)
    { await ReloadAsync(node,cancellationToken).ConfigureAwait(false); foreach(var child in node.Children.Where(child=>child.Expanded)) await RefreshTreeAsync(child,cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Watch callback; skips nodes collapsed since the change was reported.
    /// </summary>
    private async Task WatchChangedAsync(BrowserNode node, CancellationToken cancellationToken)
    { await gate.WaitAsync(cancellationToken).ConfigureAwait(false); try{if(node.Expanded)await ReloadAsync(node,cancellationToken).ConfigureAwait(false);}finally{Release(Publish());}}

    public async Task OpenAsync(string path, FileViewerState state)
    {
        // The viewer is opened only after gate is released, and only when every check passed.
        FileOpenRequest? request=null;await gate.WaitAsync().ConfigureAwait(false); try{if(scope is null||Origin is null)return; var node=Find(Roots,path); if(node is null||!node.Allowed)return;
        // Re-reads the entry and refreshes rootPaths from a new snapshot, so a file moved out of a
        // root since listing is refused.
        var current=await scope.GetInfoAsync(node.Path,selection.Token).ConfigureAwait(false); rootPaths=new List<string>(){}.Concat((await scope.GetSnapshotAsync(selection.Token).ConfigureAwait(false)).Roots.Select(root=>root.Path)).ToArray();
        if(current?.Kind!=Taldenix.Agent.Sdk.FileEntryKind.File||!Contains(current.Path)){Error="This file is unavailable or outside the browser workspace.";return;}
        request=new(Origin,current.Path);
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){Error=ex.Message;} finally{Release(Publish());} if(request is not null)await state.OpenAsync(request).ConfigureAwait(false);
    }
    /// <summary>
    /// Gate is released before Changed is raised, so handlers calling back into the model are not
    /// blocked by this operation.
    /// </summary>
    private void Release(bool changed){gate.Release(); if(changed)Changed?.Invoke();}
    private bool Publish(){var shown=new BrowserShown(Origin is not null,Error,new ShownList<BrowserRow>(Roots.Select(Row))); if(shown==Shown)return false; Shown=shown; return true;}
    /// <summary>
    /// Collapsed nodes show an empty list although their loaded children are kept.
    /// </summary>
    private static BrowserRow Row(BrowserNode node)=>new(node.Path,node.Name,node.Directory,node.Allowed,node.Expanded,node.Error,node.Expanded?new(node.Children.Select(Row)):ShownList<BrowserRow>.Empty);
    /// <summary>
    /// Ordinal depth-first search that skips collapsed subtrees.
    /// </summary>
    private static BrowserNode? Find(IReadOnlyList<BrowserNode> nodes, string path)
    { foreach(var node in nodes){if(StringComparer.Ordinal.Equals(node.Path,path))return node;if(node.Expanded&&Find(node.Children,path) is {} value)return value;} return null; }
    /// <summary>
    /// Expanded is set first because ReloadAsync drops results for collapsed nodes. The watch is
    /// created once, after the reload, so its failure stays in node.Error, which ReloadAsync
    /// clears; the directory still shows.
    /// </summary>
    private async Task ExpandCoreAsync(BrowserNode node, CancellationToken cancellationToken)
    { node.Expanded=true; await ReloadAsync(node,cancellationToken).ConfigureAwait(false); if(node.Watch is null && scope is not null) try{node.Watch=await PathWatch.CreateAsync(scope,new(node.Path,Taldenix.Agent.Sdk.FileWatchKind.Directory),token=>WatchChangedAsync(node,token),cancellationToken).ConfigureAwait(false);}catch(Exception ex) when(ex is IOException or NotSupportedException){node.Error="Automatic refresh unavailable. "+ex.Message;} }
    /// <summary>
    /// If revision changed or the node collapsed during the awaits, the listing is dropped. A path
    /// equal to an ancestor counts as a cycle. Directories sort first, then names ignoring case:
    /// b.txt, Src, a become a, Src, b.txt. Children are reused by path to keep expansion and
    /// watches unless kind or allowed changed; unmatched ones are released.
    /// </summary>
    private async Task ReloadAsync(BrowserNode node, CancellationToken cancellationToken)
    { try{var source=scope; if(source is null||Origin is null)return; long operation=revision; var current=await source.GetInfoAsync(node.Path,cancellationToken).ConfigureAwait(false); if(current is null||!Contains(current.Path)||node.Ancestors.Contains(current.Path,StringComparer.Ordinal))throw new IOException("Directory is outside this workspace or forms a cycle."); var entries=await source.ListAsync(current.Path,cancellationToken).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested(); if(operation!=revision||!node.Expanded)return; var prior=node.Children.ToDictionary(child=>child.Path,StringComparer.Ordinal); var children=new List<BrowserNode>(); foreach(var entry in entries.OrderBy(entry=>entry.Kind is not Taldenix.Agent.Sdk.FileEntryKind.Directory).ThenBy(entry=>entry.Name,StringComparer.OrdinalIgnoreCase)) if(!children.Any(child=>StringComparer.Ordinal.Equals(child.Path,entry.Path))){bool allowed=Contains(entry.Path)&&!node.Ancestors.Append(node.Path).Contains(entry.Path,StringComparer.Ordinal);prior.Remove(entry.Path,out var existing);if(existing is not null&&(existing.Directory!=(entry.Kind==Taldenix.Agent.Sdk.FileEntryKind.Directory)||existing.Allowed!=allowed)){await ReleaseAsync(existing).ConfigureAwait(false);existing=null;} var child=existing??new(entry.Path,entry.Name,entry.Kind==Taldenix.Agent.Sdk.FileEntryKind.Directory,allowed,node.Ancestors.Concat(new[]{node.Path}).ToArray());children.Add(child);} foreach(var stale in prior.Values)await ReleaseAsync(stale).ConfigureAwait(false); node.Children=children.AsReadOnly();node.Error=null;foreach(var child in children.Where(child=>child.Directory&&child.Allowed&&(!child.Expanded||child.Watch is null)))if(Origin is not null&&expanded.TryGetValue(Origin,out var expandedPaths)&&expandedPaths.Contains(child.Path))await ExpandCoreAsync(child,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){} catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ObjectDisposedException){node.Error=ex.Message;}
    }

    /// <summary>
    /// Selecting no session releases watches and cancels pending work; expansion memory survives.
    /// </summary>
    public Task SuspendAsync()=>SelectAsync(new SessionSelection(null,null),CancellationToken.None);
    /// <summary>
    /// With no roots nothing is contained.
    /// </summary>
    public bool Contains(string path)=>rootPaths.Any(root=>PathContainment.IsWithin(path,root));
    /// <summary>
    /// Leaves Children in place, so a reopened node reuses them.
    /// </summary>
    private static async Task ReleaseAsync(BrowserNode node){if(node.Watch is not null){await node.Watch.DisposeAsync().ConfigureAwait(false);node.Watch=null;}foreach(var child in node.Children)await ReleaseAsync(child).ConfigureAwait(false);}
    /// <summary>
    /// Bumping revision and cancelling before waiting on gate lets running work stop and discard
    /// results. The disposed flag makes a second call a no-op; the catch covers an already disposed
    /// token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    { Interlocked.Increment(ref revision); try{await selection.CancelAsync().ConfigureAwait(false);}catch(ObjectDisposedException){} await gate.WaitAsync().ConfigureAwait(false); try{if(disposed)return;disposed=true;foreach(var root in Roots)await ReleaseAsync(root).ConfigureAwait(false);Roots=Array.Empty<BrowserNode>();scope=null;Shown=BrowserShown.None;Changed=null;selection.Dispose();} finally{gate.Release();}}
}
