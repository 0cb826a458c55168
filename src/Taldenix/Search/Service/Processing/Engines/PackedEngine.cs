/*
 * Wraps one or more model packs, each with its own pack manager, behind a single engine that
 * reports a combined install state, installs or removes every pack, and hands out counted uses of
 * the packs' files. The `gate` lock guards the `active` count and the `exclusive` and `disposed`
 * flags, while the `acquiring` semaphore keeps lease acquisition and exclusive operations from
 * overlapping. `EnterAsync` acquires leases once, caches them, and counts each `EngineUse` until
 * it is disposed. `ExclusiveAsync` blocks new entries, waits for outstanding uses to drain,
 * releases the cached leases, and then runs install, remove or disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Processing.Engines;

internal abstract class PackedEngine : IProcessingEngine
{
    private readonly string name;
    /// <summary>
    /// Each pack is paired with a manager whose catalog holds only that pack's definition and whose
    /// root is the pack's folder.
    /// </summary>
    private readonly IReadOnlyList<(EnginePack Pack, TensorModelPackManager Manager)> packs;
    private readonly Lock gate = new();
    private readonly SemaphoreSlim acquiring = new(1, 1);
    /// <summary>
    /// The cached leases and merged artifact map are set together by `EnterAsync` and cleared
    /// together by `ExclusiveAsync`.
    /// </summary>
    private IReadOnlyList<TensorModelPackLease>? leases;
    private IReadOnlyDictionary<string, string>? artifacts;
    /// <summary>
    /// Counts live `EngineUse` instances and is read or changed only under `gate`.
    /// </summary>
    private int active;
    private bool exclusive;
    private bool disposed;
    /// <summary>
    /// Exists only while an exclusive call is waiting for outstanding uses; `Leave` completes it
    /// when the count reaches zero.
    /// </summary>
    private TaskCompletionSource? drained;
    /// <summary>
    /// Repeated `DisposeAsync` calls return this same task, so the disposal runs once.
    /// </summary>
    private Task? disposal;

    protected PackedEngine(string name, IReadOnlyList<EnginePack> packs)
    {
        this.name = name;
        this.packs = [.. packs.Select(pack => (
            pack,
            new TensorModelPackManager(new TensorModelCatalog([pack.Definition]), pack.Folder)))];
    }

    internal static TensorModelArtifactDefinition Published(
        string tag,
        string role,
        string relativePath,
        long length,
        string sha256,
        string license)
    {
        // Only the last path segment forms the download name, so "models/x/y.onnx" is fetched as
        // "y.onnx" under the tag.
        string file = Path.GetFileName(relativePath);
        return new()
        {
            Role = role,
            RelativePath = relativePath,
            Length = length,
            Sha256 = sha256,
            Sources =
            [
                new Uri("https://github.com/TaldenixStudios/taldenix-releases/releases/download/" + tag + "/" + file),
            ],
            Provenance = new(new Uri("https://github.com/"), "TaldenixStudios/taldenix-releases", tag, file, license),
        };
    }

    public async Task<EngineInstallation> ReadInstallationAsync(CancellationToken cancellationToken = default)
    {
        if (packs.Count == 0)
        {
            // With no packs the engine reports Unavailable, with an empty folder and zero artifact
            // count and size.
            return new(name, EngineInstallState.Unavailable, string.Empty, null, 0, 0, string.Empty, null);
        }

        List<(EnginePack Pack, EngineInstallState State, string? Missing)> listed = new(packs.Count);
        foreach ((EnginePack pack, TensorModelPackManager manager) in packs)
        {
            TensorInstalledReport report = await TensorInstalledPacks.ReportAsync(
                manager, [pack.Definition], _ => false, null, cancellationToken).ConfigureAwait(false);
            TensorListedModel model = (await TensorInstalledPacks.ListAsync(
                manager, pack.Folder, [pack.Definition], report, null, cancellationToken).ConfigureAwait(false)).Models.Single();
            // `Enum.Parse` maps by name, so every state the tensor listing can report must have a
            // same-named `EngineInstallState` member, or this throws.
            listed.Add((pack, Enum.Parse<EngineInstallState>(model.State.ToString()), model.MissingFile));
        }
        // Installed and NotDownloaded hold only when every pack agrees; a mix, such as one pack
        // installed and one not downloaded, becomes FilesMissing.
        EngineInstallState state = listed.All(item => item.State == EngineInstallState.Installed) ? EngineInstallState.Installed
            : listed.All(item => item.State == EngineInstallState.NotDownloaded) ? EngineInstallState.NotDownloaded
            : EngineInstallState.FilesMissing;
        // Names the first pack that is not installed, using its reported missing file or else its
        // first artifact's path.
        string? missing = state == EngineInstallState.FilesMissing
            ? listed.Where(item => item.State != EngineInstallState.Installed).Select(item => item.Missing ?? item.Pack.Definition.Artifacts[0].RelativePath).First()
            : null;
        IReadOnlyList<TensorModelArtifactDefinition> all = [.. packs.SelectMany(item => item.Pack.Definition.Artifacts)];
        // Splits each license on " AND " and keeps distinct terms in first-seen order, so "MIT AND
        // Apache-2.0" plus "MIT" gives "MIT AND Apache-2.0".
        string license = string.Join(" AND ", packs.SelectMany(item => item.Pack.Definition.License.Split(" AND ")).Distinct(StringComparer.Ordinal));
        return new(
            name,
            state,
            packs[0].Pack.Folder,
            packs.Count > 1 ? packs[1].Pack.Folder : null,
            all.Count,
            all.Sum(artifact => artifact.Length),
            license,
            missing);
    }

    public async Task InstallAsync(
        IProgress<EngineInstallProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // Checked before `ExclusiveAsync`, so an engine with no packs fails without touching the
        // shared state.
        RequirePublished();
        try
        {
            await ExclusiveAsync(async () =>
            {
                // Packs install in order, so a failure partway leaves the earlier packs installed.
                foreach ((EnginePack pack, TensorModelPackManager manager) in packs)
                {
                    await manager.InstallAsync(
                        pack.Definition.Key,
                        progress is null ? null : new InstallProgress(progress),
                        cancellationToken).ConfigureAwait(false);
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (TensorModelPackException exception)
        {
            // Only pack errors are translated; a cancellation while waiting for the semaphore or
            // for the drain propagates unchanged.
            throw new EngineUnavailableException(exception.Message, exception);
        }
    }

    public async Task RemoveAsync(CancellationToken cancellationToken = default)
    {
        RequirePublished();
        try
        {
            await ExclusiveAsync(async () =>
            {
                foreach ((EnginePack pack, TensorModelPackManager manager) in packs)
                {
                    await manager.RemoveAsync(pack.Definition.Key, cancellationToken).ConfigureAwait(false);
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (TensorModelPackException exception)
        {
            throw new EngineUnavailableException(exception.Message, exception);
        }
    }

    public ValueTask DisposeAsync() => new(disposal ??= DisposeCoreAsync());

    private async Task DisposeCoreAsync()
    {
        // A null token makes disposal wait for every outstanding use to end. `disposed` is set
        // inside the exclusive section, so `Busy` stays true after `exclusive` is cleared.
        await ExclusiveAsync(() =>
        {
            using (gate.EnterScope())
            {
                disposed = true;
            }
            return Task.CompletedTask;
        }, null).ConfigureAwait(false);
        // Managers are disposed only after `ExclusiveAsync` has released the cached leases.
        foreach ((_, TensorModelPackManager manager) in packs)
        {
            manager.Dispose();
        }
    }

    protected async Task<EngineUse> EnterAsync(CancellationToken cancellationToken)
    {
        // A quick check before waiting on the semaphore. It is repeated after the wait because an
        // exclusive operation may have begun in the meantime.
        if (packs.Count == 0 || Busy())
        {
            throw NotInstalled(null);
        }

        await acquiring.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Busy())
            {
                throw NotInstalled(null);
            }

            // Leases are acquired once and reused by later callers until an exclusive operation
            // clears them.
            if (leases is null || artifacts is null)
            {
                List<TensorModelPackLease> acquired = new(packs.Count);
                try
                {
                    foreach ((EnginePack pack, TensorModelPackManager manager) in packs)
                    {
                        try
                        {
                            acquired.Add(await manager.AcquireAsync(pack.Definition.Key, cancellationToken).ConfigureAwait(false));
                        }
                        catch (TensorModelPackException exception)
                        {
                            throw NotInstalled(exception);
                        }
                    }
                    // `ToDictionary` throws on a key repeated across packs, and the catch below
                    // then releases every lease acquired here.
                    Dictionary<string, string> merged = acquired.SelectMany(lease => lease.Artifacts)
                        .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                    // `PrepareAsync` runs before anything is cached, so a failure releases the
                    // leases and the next call starts again from scratch.
                    await PrepareAsync(merged, cancellationToken).ConfigureAwait(false);
                    leases = acquired;
                    artifacts = merged;
                }
                catch
                {
                    foreach (TensorModelPackLease lease in acquired)
                    {
                        await lease.DisposeAsync().ConfigureAwait(false);
                    }
                    throw;
                }
            }

            using (gate.EnterScope())
            {
                // The count is raised while the semaphore is still held, so an exclusive call that
                // takes the semaphore next already sees this use.
                active++;
            }
            return new(this, artifacts);
        }
        finally
        {
            acquiring.Release();
        }
    }

    /// <summary>
    /// Lets derived engines load from the merged artifact paths before the first use; the base
    /// version does nothing.
    /// </summary>
    protected virtual Task PrepareAsync(
        IReadOnlyDictionary<string, string> artifacts,
        CancellationToken cancellationToken) => Task.CompletedTask;

    private bool Busy()
    {
        using (gate.EnterScope())
        {
            return exclusive || disposed;
        }
    }

    private EngineUnavailableException NotInstalled(Exception? cause) =>
        new(name + " is not installed.", cause);

    private void RequirePublished()
    {
        if (packs.Count == 0)
        {
            throw new EngineUnavailableException("No " + name + " build is published for this computer.", null);
        }
    }

    private async Task ExclusiveAsync(Func<Task> operation, CancellationToken? cancellationToken)
    {
        CancellationToken token = cancellationToken ?? CancellationToken.None;
        using (gate.EnterScope())
        {
            // Set before waiting on the semaphore, so `EnterAsync` calls that arrive meanwhile
            // fail fast instead of queueing behind this call.
            exclusive = true;
        }

        bool entered = false;
        try
        {
            await acquiring.WaitAsync(token).ConfigureAwait(false);
            entered = true;
            Task? quiescent;
            using (gate.EnterScope())
            {
                // Set again because an earlier exclusive call's `finally` may have cleared it
                // while this call was waiting.
                exclusive = true;
                // A drain signal is created only when uses are outstanding.
                // RunContinuationsAsynchronously keeps `Leave`, which completes it under the lock,
                // from running this method's continuation inline.
                drained = active == 0
                    ? null
                    : new(TaskCreationOptions.RunContinuationsAsynchronously);
                quiescent = drained?.Task;
            }
            if (quiescent is not null)
            {
                await quiescent.WaitAsync(token).ConfigureAwait(false);
            }
            // Leases are released only after every use has ended, so no holder of an `EngineUse`
            // loses its files mid-use.
            if (leases is not null)
            {
                foreach (TensorModelPackLease lease in leases)
                {
                    await lease.DisposeAsync().ConfigureAwait(false);
                }
                leases = null;
                artifacts = null;
            }
            await operation().ConfigureAwait(false);
        }
        finally
        {
            using (gate.EnterScope())
            {
                exclusive = false;
                // Only the call that holds the semaphore owns the drain signal.
                if (entered)
                {
                    drained = null;
                }
            }
            // A call cancelled before it got the semaphore must not release a slot it never took.
            if (entered)
            {
                acquiring.Release();
            }
        }
    }

    private void Leave()
    {
        using (gate.EnterScope())
        {
            // The last use to leave wakes the exclusive operation waiting on `drained`, if there
            // is one.
            active--;
            if (active == 0)
            {
                drained?.TrySetResult();
            }
        }
    }

    protected sealed class EngineUse : IAsyncDisposable
    {
        /// <summary>
        /// Cleared atomically on the first `DisposeAsync`, so disposing twice lowers `active` only
        /// once.
        /// </summary>
        private PackedEngine? owner;

        internal EngineUse(PackedEngine owner, IReadOnlyDictionary<string, string> artifacts)
        {
            this.owner = owner;
            Artifacts = artifacts;
        }

        public IReadOnlyDictionary<string, string> Artifacts { get; }

        public ValueTask DisposeAsync()
        {
            Interlocked.Exchange(ref owner, null)?.Leave();
            return ValueTask.CompletedTask;
        }
    }

    private sealed class InstallProgress(IProgress<EngineInstallProgress> progress) : IProgress<TensorModelInstallProgress>
    {
        /// <summary>
        /// Converts tensor install progress to engine progress, passing the stage as its enum name
        /// and keeping the artifact role and overall byte counts.
        /// </summary>
        public void Report(TensorModelInstallProgress value) =>
            progress.Report(new(
                value.Stage.ToString(),
                value.ArtifactRole,
                value.OverallBytesTransferred,
                value.OverallTotalBytes));
    }
}
