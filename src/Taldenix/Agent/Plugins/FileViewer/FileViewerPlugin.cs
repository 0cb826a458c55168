/*
 * On load, builds one FileViewerRuntime for the plugin context and keeps it in a table keyed by
 * that context, so panels can find it through For. It also exports the remote file-reads service
 * and registers the panel, the open_file tool and the file-link handler, which share one
 * ViewerOpener bound to the runtime state. Stop disposes those registrations first, then removes
 * and disposes the runtime.
 */
using System.Runtime.CompilerServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Pdf;
using Taldenix.FileViewer.Contracts;
using Taldenix.FileViewer.Source;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed class FileViewerPlugin : AgentPlugin
{
    /// <summary>
    /// Throws when OnLoad has not run for this context or Stop has already removed its runtime.
    /// </summary>
    public static FileViewerRuntime For(PluginContext context)
    {
        return Runtimes.TryGetValue(context, out FileViewerRuntime? runtime)
            ? runtime
            : throw new InvalidOperationException("File Viewer is not running.");
    }

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        IPdfEngine pdf = Context.Services.Import<IPdfEngine>("core.tools", "pdf.engine");
        FileViewerRuntime runtime = new(Context, pdf);
        // ConditionalWeakTable.Add throws if the context already has an entry, so a second OnLoad
        // without Stop fails here.
        Runtimes.Add(Context, runtime);
        Context.Services.Export<IRemoteFileReads>("file.reads", new RemoteFileReads(Context.Files));
        ViewerOpener opener = new(Context, runtime.State);
        registrations.Add(await Context.Ui.RegisterAsync<FileViewerPanel>("files", cancellationToken));
        registrations.Add(await Context.Tools.RegisterAsync("open_file", new OpenFileTool(opener), cancellationToken));
        registrations.Add(await Context.FileOpeners.RegisterAsync(new FileLinkHandler(runtime.Loader, opener), FileLinkHandler.Extensions(), cancellationToken));
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        foreach (IAsyncDisposable registration in registrations)
        {
            await registration.DisposeAsync();
        }
        registrations.Clear();
        if (Runtimes.TryGetValue(Context, out FileViewerRuntime? runtime))
        {
            Runtimes.Remove(Context);
            await runtime.DisposeAsync();
        }
    }

    private readonly List<IAsyncDisposable> registrations = [];
    /// <summary>
    /// Keys are held weakly, so an entry can go once its context is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PluginContext, FileViewerRuntime> Runtimes = new();
}
