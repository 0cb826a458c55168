/*
 * Runs the window's renderer startup once and arranges its teardown. StartAsync hands every caller
 * the same task. RunAsync registers cleanup, creates the plugin attachment queries, starts the
 * layout and the queries, loads plugins and then completes startup. StopAsync marks the work
 * closed and disposes what was created. The startup task always completes without an exception, so
 * failures reach the application only through ReportRendererFailure.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// Runs the renderer's startup work once for a displayed window and disposes it on shutdown.
/// </summary>
public sealed class ShellRendererWork
{
    private readonly object gate = new();
    private readonly PluginPublicationState publication;
    private readonly UiTargetResolver targets;
    private readonly UiTargetCatalog catalog;
    private readonly UiStartupLayout layout;
    private readonly ApplicationLifetime application;
    private readonly IServiceProvider services;
    private Task? startup;
    private PluginAttachmentQueries? queries;
    private bool closed;

    public ShellRendererWork(
        PluginPublicationState publication,
        UiTargetResolver targets,
        UiTargetCatalog catalog,
        UiStartupLayout layout,
        ApplicationLifetime application,
        IServiceProvider services)
    {
        this.publication = publication;
        this.targets = targets;
        this.catalog = catalog;
        this.layout = layout;
        this.application = application;
        this.services = services;
    }

    internal Task StartAsync()
    {
        TaskCompletionSource run;
        lock (gate)
        {
            if (startup is not null)
            {
                return startup;
            }

            // RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
            // that calls TrySetResult.
            run = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            startup = run.Task;
        }

        // The returned task is discarded. Callers wait on run.Task, which the finally in RunAsync
        // completes.
        _ = RunAsync(run);
        return run.Task;
    }

    private async Task RunAsync(TaskCompletionSource run)
    {
        try
        {
            try
            {
                // Register before starting the workers so shutdown disposes them.
                application.RegisterRendererCleanup(StopAsync);
                PluginAttachmentQueries? created;
                lock (gate)
                {
                    CancellationToken stopping = application.Stopping;
                    // This check sits under the same lock as closed. A startup that begins after
                    // shutdown has started throws here and goes to the cancellation handler.
                    stopping.ThrowIfCancellationRequested();
                    // A cleanup that already ran leaves nothing to create.
                    if (closed)
                    {
                        return;
                    }

                    // The queries are published under the lock. StopAsync then either finds them
                    // and disposes them, or sets closed first so they are never created.
                    queries = created = new PluginAttachmentQueries(publication, targets, catalog);
                }

                await layout.StartAsync();
                await created.StartAsync();
                // Layout readiness is awaited both before plugins load and again after, before
                // startup is marked complete. Both waits end when the application starts stopping.
                await layout.WaitUntilReadyAsync(application.Stopping);
                // GetService returns null when no factory is registered, and that null is passed
                // through unchanged.
                await application.LoadPluginsAsync(services.GetService<PluginGenerationFactory>());
                await layout.WaitUntilReadyAsync(application.Stopping);
                await application.CompleteStartupAsync();
            }
            catch (Exception error) when (
                error is OperationCanceledException || error is ObjectDisposedException)
            {
                // Cancellation or disposal counts as a failure only when the application is not
                // closing.
                if (!(await application.GetStateAsync(default)).IsClosing)
                {
                    application.ReportRendererFailure(error);
                }
                // Otherwise shutdown caused this and owns the disposal.
            }
            catch (Exception error)
            {
                application.ReportRendererFailure(error);
            }
        }
        finally
        {
            run.TrySetResult();
        }
    }

    private async Task StopAsync()
    {
        PluginAttachmentQueries? query;
        lock (gate)
        {
            // Closed is set before anything is disposed, so a RunAsync that has not yet reached
            // its lock creates nothing.
            closed = true;
            query = queries;
            queries = null;
        }

        if (query is not null)
        {
            await query.DisposeAsync();
        }

        // The layout is disposed even when the queries were never created.
        await layout.DisposeAsync();
    }
}
