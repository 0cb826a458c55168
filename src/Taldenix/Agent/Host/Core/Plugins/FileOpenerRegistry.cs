/*
 * Keeps a live table of the file extensions that plugin generations claim, and sends each open
 * request to the handler that claimed it. Registrations are added and removed under one lock. Each
 * change rebuilds a case-insensitive union of all claimed extensions, which is published so
 * readers need no lock, and ExtensionsChanged is raised only when that union actually changes.
 * PluginFileOpeners is the per-generation entry point: it checks the manifest's capability and
 * then calls Add. The generation owns each registration, and disposing a registration withdraws
 * its handler and extensions.
 */
using System.Collections.Frozen;
using System.Diagnostics;

using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The live registrations through which plugins claim file extensions.</summary>
public sealed class FileOpenerRegistry
{
    public const string Capability = "file-opener";

    private readonly object gate = new();
    private readonly List<Registration> registrations = new();
    /// <summary>
    /// Starts as an empty case-insensitive set. It is replaced whole by Publish and never mutated,
    /// so the reference read by Extensions is always a complete snapshot.
    /// </summary>
    private FrozenSet<string> extensions = Array.Empty<string>().ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    public IReadOnlySet<string> Extensions => Volatile.Read(ref extensions);

    public event EventHandler? ExtensionsChanged;

    public IReadOnlyList<FileOpenerDescription> List()
    {
        lock (gate)
        {
            List<FileOpenerDescription> descriptions = [];
            descriptions.AddRange(registrations.Select(item => item.Description));
            return descriptions.AsReadOnly();
        }
    }

    internal IReadOnlyList<Registration> Snapshot()
    {
        lock (gate)
        {
            return registrations.ToArray();
        }
    }

    internal Registration Add(
        PluginGenerationLifetime generation,
        string displayName,
        IReadOnlySet<string> opens,
        IFileOpenHandler handler)
    {
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(opens);
        ArgumentNullException.ThrowIfNull(handler);
        // A fenced generation is rejected before anything is added to the table.
        generation.ThrowIfFenced();
        Registration registration = new(
            this,
            generation,
            new FileOpenerDescription(generation.PluginId, displayName),
            opens.ToFrozenSet(StringComparer.OrdinalIgnoreCase),
            handler);
        bool changed;
        lock (gate)
        {
            registrations.Add(registration);
            changed = Publish();
        }
        // The event is raised after the lock is released, so subscriber code never runs while gate
        // is held.
        if (changed) ExtensionsChanged?.Invoke(this, EventArgs.Empty);
        // If the generation refuses ownership, the registration is taken out again before
        // rethrowing. Otherwise its extensions would stay published with no owner to dispose them.
        try { generation.OwnSubscription(registration); }
        catch (InvalidOperationException)
        {
            Remove(registration);
            throw;
        }
        generation.Record(Serilog.Events.LogEventLevel.Debug, "FileOpener",
            nameof(FileOpenerRegistry), "Register", "Added");
        return registration;
    }

    private void Remove(Registration registration)
    {
        bool changed;
        lock (gate)
        {
            // The && skips Publish when the registration was already gone, so disposing twice
            // raises no second event.
            changed = registrations.Remove(registration) && Publish();
        }
        if (changed) ExtensionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private bool Publish()
    {
        // Example: if one registration claims {".PDF"} and another claims {".pdf", ".txt"}, the
        // union is {".PDF", ".txt"}. Removing the second leaves {".PDF"}, a change. Removing one
        // that claimed only ".pdf" while ".PDF" remains gives an equal set, so false is returned
        // and no event fires.
        FrozenSet<string> next = registrations
            .SelectMany(item => item.Extensions)
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        if (next.SetEquals(extensions)) return false;
        Volatile.Write(ref extensions, next);
        return true;
    }

    internal sealed class Registration(FileOpenerRegistry owner, PluginGenerationLifetime generation,
        FileOpenerDescription description, FrozenSet<string> extensions, IFileOpenHandler? handler) : IAsyncDisposable
    {
        internal FileOpenerDescription Description { get; } = description;
        internal FrozenSet<string> Extensions { get; } = extensions;

        internal async Task<FileOpenOutcome> OpenAsync(FileOpenTarget target, CancellationToken cancellationToken)
        {
            IFileOpenHandler? current = null;
            PluginGenerationLifetime.Invocation? invocation;
            lock (owner.gate)
            {
                // The handler is read under the same lock that DisposeAsync uses to clear it. An
                // open that starts after disposal therefore sees null, even if the generation is
                // still running.
                if (generation.TryEnter(PluginInvocationKind.Callback, out invocation)) current = handler;
            }
            if (invocation is null) return new FileOpenOutcome(FileOpenStatus.Failed, Description.DisplayName + " is not running.");
            using (invocation)
            {
                if (current is null) return new FileOpenOutcome(FileOpenStatus.Failed, Description.DisplayName + " no longer opens file links.");
                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime);
                long started = Stopwatch.GetTimestamp();
                generation.Record(Serilog.Events.LogEventLevel.Verbose, "FileOpener",
                    nameof(FileOpenerRegistry), "Enter", "Entered", invocation.Id);
                try
                {
                    // The handler runs on the thread pool. A null outcome from the handler is
                    // turned into a Failed result rather than passed on.
                    FileOpenOutcome outcome = await Task.Run(() => current.OpenAsync(target, linked.Token).AsTask(), linked.Token).ConfigureAwait(false)
                        ?? new FileOpenOutcome(FileOpenStatus.Failed, Description.DisplayName + " returned no outcome.");
                    generation.Record(Serilog.Events.LogEventLevel.Verbose, "FileOpener",
                        nameof(FileOpenerRegistry), "Exit", outcome.Status.ToString(), invocation.Id, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                    return new FileOpenOutcome(outcome.Status, outcome.Diagnostic);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch (Exception exception)
                {
                    generation.Record(Serilog.Events.LogEventLevel.Error, "FileOpener",
                        nameof(FileOpenerRegistry), "Exit", "Failed", invocation.Id, Stopwatch.GetElapsedTime(started).TotalMilliseconds, exception);
                    return new FileOpenOutcome(FileOpenStatus.Failed, exception.Message);
                }
            }
        }

        public ValueTask DisposeAsync()
        {
            // Clearing the handler first stops new opens from reaching it, even before the
            // extensions are unpublished.
            lock (owner.gate) handler = null;
            owner.Remove(this);
            generation.ReleaseSubscription(this);
            generation.Record(Serilog.Events.LogEventLevel.Debug, "FileOpener",
                nameof(FileOpenerRegistry), "Detach", "Disposed");
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>The <see cref="IFileOpeners" /> collaboration point supplied to one plugin generation.</summary>
public sealed class PluginFileOpeners : IFileOpeners
{
    private readonly FileOpenerRegistry registry;
    private readonly PluginGenerationLifetime generation;
    private readonly string displayName;
    private readonly bool declared;

    internal PluginFileOpeners(FileOpenerRegistry registry, PluginManifest manifest, PluginGenerationLifetime generation)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        this.registry = registry;
        this.generation = generation;
        displayName = manifest.Name;
        // A default manifest capability array is treated as declaring nothing rather than
        // searched. The capability name must match exactly, case included.
        declared = !manifest.Capabilities.IsDefault &&
            manifest.Capabilities.Contains(FileOpenerRegistry.Capability, StringComparer.Ordinal);
    }

    public Task<IAsyncDisposable> RegisterAsync(IFileOpenHandler handler, IReadOnlySet<string> extensions,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(extensions);
        cancellationToken.ThrowIfCancellationRequested();
        if (!declared) throw new InvalidOperationException("The manifest does not declare the file-opener capability.");
        return Task.FromResult<IAsyncDisposable>(registry.Add(generation, displayName, extensions, handler));
    }
}
