using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Ui.Components.Links;

/// <summary>The file facade's index budget, held once per workspace root.</summary>
/// <remarks>
/// A session's project and its worker's project are usually the same root, and
/// then the indexer runs once rather than once per surface.
/// </remarks>
public sealed class WorkspaceFileIndexes
{
	private readonly PluginContext plugin;
	private readonly FileOpenerRegistry openers;
	private readonly object gate = new();
	private readonly Dictionary<string, Shared> roots = new(StringComparer.Ordinal);
	/// <summary>
	/// Counts how many leases each owner holds, so the owner's entry outlives all but its last
	/// lease.
	/// </summary>
	private readonly Dictionary<Guid, (OwnerFiles Files, int Holders)> owners = new();

	public WorkspaceFileIndexes(PluginContext plugin, FileOpenerRegistry openers)
	{
		this.plugin = plugin;
		this.openers = openers;
	}

	internal FileReferenceFinder CreateFinder() => new FileReferenceFinder(openers);

	/// <summary>The index an owner's project holds, when it has one.</summary>
	internal OwnerFiles? For(ConversationOwner owner)
	{
		// Returns null both for an owner that never leased and for one whose last lease has been
		// released.
		lock (gate) return owners.TryGetValue(owner.Id, out var held) ? held.Files : null;
	}

	/// <summary>
	/// Holds the index of the owner's root, started once per root, and hands it to
	/// <paramref name="follow"/>; disposing the lease stops following and drops the hold.
	/// </summary>
	internal async ValueTask<IAsyncDisposable> AcquireAsync(
		ConversationOwner owner, Func<WorkspaceFileIndex, IDisposable> follow, CancellationToken cancellationToken = default)
	{
		if (await FindAsync(owner, cancellationToken).ConfigureAwait(false) is not { } found) return Nothing.Instance;
		Shared shared;
		lock (gate)
		{
			if (!roots.TryGetValue(found.Root, out shared!))
				roots[found.Root] = shared = new Shared(WorkspaceFileIndex.StartAsync(found.Scope, found.Root));
			shared.Holders++;
		}
		WorkspaceFileIndex index;
		try { index = await shared.Index.WaitAsync(cancellationToken).ConfigureAwait(false); }
		catch
		{
			await ReleaseRootAsync(found.Root, shared).ConfigureAwait(false);
			throw;
		}
		var following = follow(index);
		lock (gate)
		{
			var holders = owners.TryGetValue(owner.Id, out var held) ? held.Holders : 0;
			owners[owner.Id] = (new OwnerFiles(found.ProjectId, found.SessionId, found.Scope, index), holders + 1);
		}
		return new Lease(this, owner.Id, found.Root, shared, following);
	}

	/// <summary>Resolves the project, and the scope that reports where an entry belongs.</summary>
	private async Task<(Guid ProjectId, Guid? SessionId, IFileScope Scope, string Root)?> FindAsync(
		ConversationOwner owner, CancellationToken cancellationToken)
	{
		SessionSnapshot? session = await plugin.Sessions.GetSessionAsync(owner.Id, cancellationToken).ConfigureAwait(false);
		if (session is null) return null;

		var projectId = session.ProjectId;
		Guid? sessionId = session.Id;
		IFileScope scope;

		// A worker is indexed under its own project and reports its originating session instead of
		// the worker's own id.
		if (session.Kind == ConversationKind.Worker)
		{
			var worker = await plugin.BackgroundWorkers.GetAsync(owner.Id, cancellationToken).ConfigureAwait(false);
			if (worker is null) return null;
			projectId = worker.ProjectId;
			sessionId = worker.OriginatingSessionId;
			scope = await plugin.Files.ForWorkerAsync(owner.Id, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			scope = await plugin.Files.ForSessionAsync(owner.Id, cancellationToken).ConfigureAwait(false);
		}
		if (scope is null) return null;

		var snapshot = await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
		// A session without a resolved directory has no root to index.
		if (snapshot.WorkingDirectory is not { } working || !Path.IsPathFullyQualified(working)) return null;
		// Canonicalises the root so two spellings of one folder share a single index; trailing
		// separators are trimmed so that a path with and without a final slash is the same key.
		var rootOf = Path.TrimEndingDirectorySeparator(PathRules.Current.Resolve(Path.GetFullPath(working)));

		return (projectId, sessionId, scope, rootOf);
	}

	/// <summary>Drops one hold on a root's index and disposes it with the last; a failed disposal is logged.</summary>
	private async Task ReleaseRootAsync(string root, Shared shared)
	{
		lock (gate)
		{
			// Decrements under the gate, so exactly one releaser sees zero and goes on to dispose
			// the index.
			if (--shared.Holders > 0) return;
			// A later root with the same canonical form may already have
			// replaced this one; it is not ours to remove.
			if (roots.TryGetValue(root, out var current) && ReferenceEquals(current, shared))
				roots.Remove(root);
		}
		// Disposal runs outside the gate because awaiting is not allowed inside a lock; a faulted
		// indexing task rethrows here and is only logged.
		try
		{
			var index = await shared.Index.ConfigureAwait(false);
			await index.DisposeAsync().ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			Log.Warning("The file index of {Root} did not stop cleanly ({ErrorDetails})",
				root, LiveDiagnostics.ExceptionText(exception));
		}
	}

	/// <summary>Drops one of an owner's holds, then its hold on the root.</summary>
	private async ValueTask ReleaseAsync(Guid ownerId, string root, Shared shared)
	{
		lock (gate)
		{
			if (owners.TryGetValue(ownerId, out var held))
			{
				// With several holds, only the count drops and the files stay available to the
				// owner's other leases.
				if (held.Holders > 1) owners[ownerId] = (held.Files, held.Holders - 1);
				else owners.Remove(ownerId);
			}
		}
		await ReleaseRootAsync(root, shared).ConfigureAwait(false);
	}

	/// <summary>One indexing task, held once for its root however many conversations follow it.</summary>
	private sealed class Shared(Task<WorkspaceFileIndex> index)
	{
		internal Task<WorkspaceFileIndex> Index { get; } = index;
		/// <summary>
		/// Read and written only under the gate.
		/// </summary>
		internal int Holders { get; set; }
	}

	/// <summary>Drops an owner's hold once, however often it is disposed.</summary>
	private sealed class Lease(WorkspaceFileIndexes owner, Guid ownerId, string root, Shared shared, IDisposable following) : IAsyncDisposable
	{
		private int released;

		public ValueTask DisposeAsync()
		{
			// Only the first disposal passes, so a doubled dispose never drops a hold twice or
			// releases the root early.
			if (Interlocked.Exchange(ref released, 1) != 0) return ValueTask.CompletedTask;
			// Stops following before the hold is dropped, so nothing is reported against an index
			// being disposed.
			following.Dispose();
			return owner.ReleaseAsync(ownerId, root, shared);
		}
	}

	private sealed class Nothing : IAsyncDisposable
	{
		internal static readonly Nothing Instance = new();
		public ValueTask DisposeAsync() => ValueTask.CompletedTask;
	}
}
