/*
 * Starts a PostgreSQL service for one data folder through the local-services platform, tracks its
 * status as an instance, and copies a stopped database folder. StartAsync installs the service
 * package described by this assembly's metadata and bundled manifest, then gives a connector to
 * PostgreSqlInstance. The instance's monitor loop connects, asks for status, publishes each
 * changed status and waits for a change event, a closed connection or, while preparing, a short
 * poll. Published statuses pass through a channel to a single notifier task that raises
 * StatusChanged in order. Stopping and disposing share one cleanup task, which ends the monitor,
 * posts a final Stopped status and drains the notifier.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.PostgreSQL.Inline;

/// <summary>
/// Runs one user's PostgreSQL database inside this application.
/// </summary>
/// <remarks>
/// Pass the address from <see cref="PostgreSqlInstance.Status" /> to
/// Npgsql.<para />
/// Close any Npgsql connections before calling
/// <see cref="PostgreSqlInstance.StopAsync" /> or disposing the
/// instance.</remarks>
public static class PostgreSqlInline
{
	/// <summary>
	/// Limit for the source's server to stop in CopyStoppedAsync; running out becomes an
	/// IOException unless the caller cancelled.
	/// </summary>
	static readonly TimeSpan StopWait = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Starts a PostgreSQL database stored in <paramref name="dataFolder" />.
	/// </summary>
	/// <param name="dataFolder">
	/// The folder holding this application's database. Every instance needs
	/// its own. Keep it out of your own source, build, and project folders.
	/// </param>
	/// <param name="cancellationToken">Abandons the start.</param>
	/// <remarks>
	/// Completes once PostgreSQL accepts connections.<para />
	/// A running instance cannot be moved or copied. Dispose it first. Use
	/// <see cref="CopyStoppedAsync" /> for a copy moved to another machine.
	/// </remarks>
	/// <exception cref="PostgreSqlInlineException">PostgreSQL could not start.</exception>
	public static async Task<PostgreSqlInstance> StartAsync(string dataFolder, CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
		// Rejects relative paths and control characters before any platform work is done.
		if (!Path.IsPathFullyQualified(dataFolder) || dataFolder.Any(char.IsControl))
			throw new ArgumentException("The PostgreSQL data folder must be an absolute path.", nameof(dataFolder));
		var platform = InlineComposition.Create();
		platform.EnsureSupported();
		ServiceRegistration registration;
		// Only these four exception types are wrapped as an installation failure; cancellation and
		// other exceptions propagate unchanged.
		try { registration = await platform.Services.InstallAsync(ServicePackage.Installation(Path.GetFullPath(dataFolder)), cancellationToken).ConfigureAwait(false); }
		catch (Exception exception) when (exception is ServiceProtocolException or IOException or InvalidDataException or UnauthorizedAccessException)
		{ throw PostgreSqlInstance.StartFailed("installation", exception); }
		// ObserveLaunch only traces abnormal exits of the service process; it never changes the
		// instance's status.
		return await PostgreSqlInstance.StartAsync(new ServiceConnector(
			platform.Services,
			registration,
			PostgreSqlInstance.ObserveLaunch), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Copies a PostgreSQL database that has been stopped and is safe to use.
	/// </summary>
	/// <param name="sourceFolder">A folder with a stopped instance's database.</param>
	/// <param name="destinationFolder">A missing folder for the copy.</param>
	/// <param name="cancellationToken">Abandons the copy.</param>
	public static async Task CopyStoppedAsync(string sourceFolder, string destinationFolder, CancellationToken cancellationToken = default)
	{
		foreach (var folder in new[] { sourceFolder, destinationFolder })
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(folder);
			if (!Path.IsPathFullyQualified(folder) || folder.Any(char.IsControl))
				throw new ArgumentException("The PostgreSQL data folder must be an absolute path.", nameof(sourceFolder));
		}
		sourceFolder = Path.GetFullPath(sourceFolder);
		destinationFolder = Path.GetFullPath(destinationFolder);
		var platform = InlineComposition.Create();
		platform.EnsureSupported();
		// The destination must not exist as either a folder or a file, and this is checked before
		// anything is created, so a refusal here deletes nothing.
		if (Directory.Exists(destinationFolder) || File.Exists(destinationFolder))
			throw PostgreSqlInstance.StartFailed("stopped-store copy", new IOException("The copy's destination already exists."));
		// Set just before copying, so the catch removes the destination only when this call may
		// have written to it.
		var created = false;
		try
		{
			var installation = ServicePackage.Installation(sourceFolder);
			// The source is registered the same way as for a start, but with CreateIfMissing
			// turned off.
			var registration = await platform.Services.InstallAsync(
				installation with { Folders = installation.Folders with { CreateIfMissing = false } },
				cancellationToken).ConfigureAwait(false);
			using (var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
			{
				// The linked token ends the wait on either the thirty-second limit or the caller's
				// cancellation; the filter below checks the caller's token to tell the two apart.
				waiting.CancelAfter(StopWait);
				try { await platform.Services.WaitUntilStoppedAsync(sourceFolder, waiting.Token).ConfigureAwait(false); }
				catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
				{ throw new IOException("The source's server did not stop within thirty seconds."); }
			}
			// A null inspection is reported as the source's server having started again.
			var inspection = await platform.Services.TryInspectStoppedStoreAsync(registration, cancellationToken).ConfigureAwait(false)
				?? throw new IOException("The source's server started again.");
			try
			{
				using (var store = ClusterStore.OpenExisting(platform.Files, inspection.StorePath) ?? throw new IOException("The source holds no database."))
				{
					// The store must be settled: a pending operation or a missing committed
					// generation stops the copy before anything is written.
					if (store.ReadOperation() is not null) throw new IOException("The source has an incomplete operation.");
					var committed = store.ReadCurrent() ?? throw new IOException("The source has no committed cluster.");
					// Orphan cleanup runs on the committed generation's directory inside the
					// source, before the store is closed and copied.
					await new ClusterEngine(platform).CleanOrphanAsync(store.ClusterDirectory(committed.Generation), cancellationToken).ConfigureAwait(false);
				}
				// Marked before Copy so that a partial destination left by a failed or cancelled
				// copy is deleted in the catch.
				created = true;
				StoreCopy.Copy(platform, inspection.StorePath, destinationFolder, cancellationToken);
			}
			finally { await inspection.DisposeAsync(); }
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ClusterToolException or OperationCanceledException)
		{
			// Removes a partial copy; cancellation is rethrown as is, and other failures become a
			// start failure tagged with the stopped-store copy stage.
			if (created && Directory.Exists(destinationFolder)) Directory.Delete(destinationFolder, recursive: true);
			if (exception is OperationCanceledException) throw;
			throw PostgreSqlInstance.StartFailed("stopped-store copy", exception);
		}
	}
}

/// <summary>A running database. Dispose it to stop PostgreSQL.</summary>
public sealed class PostgreSqlInstance : IAsyncDisposable
{
	readonly IServiceConnector connector;
	const string StatusOperation = "postgresql.status";
	const string ChangedEvent = "postgresql.changed";
	const int StatusDeadlineMilliseconds = 30000;
	/// <summary>
	/// While the state is Preparing, the monitor re-reads the status every 100 ms even when no
	/// change event arrives.
	/// </summary>
	static readonly TimeSpan StartingPoll = TimeSpan.FromMilliseconds(100);
	/// <summary>
	/// Request body for every status call, an empty JSON object, wrapped in a fresh read-only
	/// stream on each call.
	/// </summary>
	static readonly byte[] EmptyBody = "{}"u8.ToArray();
	readonly Task notifier;
	/// <summary>
	/// Assigned by StartAsync right after construction; CleanupAsync awaits it when it is set.
	/// </summary>
	Task? monitor;
	/// <summary>
	/// Set once, under gate, by Cleanup; while it is non-null, Publish drops every status.
	/// </summary>
	Task? cleanup;
	readonly object gate = new();
	readonly CancellationTokenSource stopping = new();
	/// <summary>
	/// Ordered queue of statuses for NotifyAsync, its only reader.
	/// </summary>
	readonly Channel<PostgreSqlStatus> notifications = Channel.CreateUnbounded<PostgreSqlStatus>(new UnboundedChannelOptions { SingleReader = true });
	/// <summary>
	/// Holds at most one pending wake-up; further change events are dropped while one is queued,
	/// because the monitor re-reads the whole status anyway.
	/// </summary>
	readonly Channel<bool> changed = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
	{ FullMode = BoundedChannelFullMode.DropWrite });
	/// <summary>
	/// Completed by the first Ready or Failed status, and awaited by StartAsync; continuations run
	/// asynchronously so they are not run inline inside the monitor loop.
	/// </summary>
	readonly TaskCompletionSource<PostgreSqlStatus> outcome = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Value reported by Status until the monitor publishes something else.
	/// </summary>
	PostgreSqlStatus status = new(PostgreSqlState.Preparing, null, null, null);

	PostgreSqlInstance(IServiceConnector connector)
	{
		this.connector = connector;
		// Starts the single reader of notifications at once; it runs until CleanupAsync completes
		// the channel.
		notifier = NotifyAsync();
	}

	/// <summary>The latest statement about this instance.</summary>
	public PostgreSqlStatus Status
	{
		// Read under gate because the monitor and cleanup replace the status from other threads.
		get { lock (gate) return status; }
	}

	/// <summary>
	/// Raised in order, on a thread-pool thread, for each status change.
	/// </summary>
	/// <remarks>
	/// Only one notification runs at a time. A handler that waits for the
	/// next change therefore waits forever, because that change cannot run
	/// until it returns. A failure raised by a handler is logged and does
	/// not reach the application.
	/// </remarks>
	public event Action<PostgreSqlStatus>? StatusChanged;

	/// <summary>
	/// Returns only once the monitor reports Ready. A Failed first outcome throws its error, and
	/// any exception, including cancellation of the wait, first disposes the instance so that the
	/// monitor and notifier end.
	/// </summary>
	internal static async Task<PostgreSqlInstance> StartAsync(IServiceConnector connector, CancellationToken cancellationToken)
	{
		var instance = new PostgreSqlInstance(connector);
		instance.monitor = instance.MonitorAsync();
		try
		{
			var first = await instance.outcome.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
			if (first.State == PostgreSqlState.Failed)
				throw new PostgreSqlInlineException(first.Error, null);
			return instance;
		}
		catch
		{
			await instance.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>Asks the database to stop and waits for it.</summary>
	public Task StopAsync(CancellationToken cancellationToken = default) => Cleanup().WaitAsync(cancellationToken);

	/// <summary>Stops the database and releases the folder.</summary>
	public ValueTask DisposeAsync() => new(Cleanup());

	Task Cleanup()
	{
		// Creates the cleanup task at most once under gate; every later stop or dispose call gets
		// the same task.
		lock (gate) return cleanup ??= CleanupAsync();
	}

	/// <summary>
	/// Order matters: cancel and await the monitor so nothing more is published, write Stopped
	/// directly (Publish would drop it once cleanup is set), complete the channel, wait for
	/// handlers to finish, and only then dispose the token source the monitor used.
	/// </summary>
	async Task CleanupAsync()
	{
		await stopping.CancelAsync().ConfigureAwait(false);
		var monitoring = monitor;
		if (monitoring is not null) await monitoring.ConfigureAwait(false);
		lock (gate) status = new PostgreSqlStatus(PostgreSqlState.Stopped, null, null, null);
		notifications.Writer.TryWrite(status);
		notifications.Writer.TryComplete();
		await notifier.ConfigureAwait(false);
		stopping.Dispose();
	}

	/// <summary>
	/// Loops until stopping is cancelled. A closed connection during a read or a wait is published
	/// as Preparing with a ServiceUnavailable error and reconnected on the next pass. A failed
	/// connection or any other error ends the loop with Failed.
	/// </summary>
	async Task MonitorAsync()
	{
		PostgreSqlStatus? current = null;
		var token = stopping.Token;
		IServiceSubscription? live = null;
		try
		{
			while (true)
			{
				token.ThrowIfCancellationRequested();
				if (live is null)
				{
					// A connection failure is fatal here rather than retried.
					try { live = await connector.ConnectAsync(token).ConfigureAwait(false); }
					catch (ServiceProtocolException problem) { throw StartFailed("service connection", problem); }
					live.EventReceived += OnEvent;
				}
				// A read error counts as a lost connection only if the subscription has closed;
				// otherwise it falls to the outer catches and fails the instance.
				try { current = await ReadStatusAsync(live, token).ConfigureAwait(false); }
				catch (Exception exception) when (exception is not OperationCanceledException && live.Closed.IsCompleted)
				{ live = await LoseAsync(live).ConfigureAwait(false); continue; }
				Publish(current);
				// TrySetResult keeps only the first Ready or Failed status for StartAsync.
				if (current.State is PostgreSqlState.Ready or PostgreSqlState.Failed)
					outcome.TrySetResult(current);
				var closed = live.Closed;
				var waitingForChange = changed.Reader.WaitToReadAsync(token).AsTask();
				// Example: while Preparing with no events, the loop wakes every 100 ms to read
				// again; once Ready, it sleeps until a change event or a close.
				var waited = current.State is PostgreSqlState.Preparing
					? await Task.WhenAny(closed, waitingForChange, Task.Delay(StartingPoll, token)).ConfigureAwait(false)
					: await Task.WhenAny(closed, waitingForChange).ConfigureAwait(false);
				// Empties the wake-up slot so one wake does not cause a second read; the next pass
				// reads the latest status in any case.
				while (changed.Reader.TryRead(out _)) { }
				if (closed.IsCompleted) live = await LoseAsync(live).ConfigureAwait(false);
				current = null;
			}
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
		catch (PostgreSqlInlineException problem) { Fail(problem.Error); }
		catch (Exception problem) { Fail(new PostgreSqlError(PostgreSqlErrorKind.ServiceUnavailable, Unavailable(problem.GetType().Name + ": " + problem.Message))); }
		finally
		{
			// Detaches and disposes whichever subscription is still held, on every way out of the
			// loop.
			if (live is not null)
			{ live.EventReceived -= OnEvent; await live.DisposeAsync().ConfigureAwait(false); }
		}
	}

	/// <summary>
	/// Releases a closed subscription and returns null so the loop reconnects; the subscription's
	/// close reason, or a default text, goes into the published error.
	/// </summary>
	async Task<IServiceSubscription?> LoseAsync(IServiceSubscription closed)
	{
		closed.EventReceived -= OnEvent;
		var reason = closed.CloseReason ?? "the service closed the connection";
		await closed.DisposeAsync().ConfigureAwait(false);
		Publish(new PostgreSqlStatus(PostgreSqlState.Preparing, null, null, new PostgreSqlError(PostgreSqlErrorKind.ServiceUnavailable, Unavailable(reason))));
		return null;
	}

	/// <summary>
	/// Publishes Failed and also completes the start outcome, so a failure before Ready makes
	/// StartAsync throw.
	/// </summary>
	void Fail(PostgreSqlError error)
	{
		var failed = new PostgreSqlStatus(PostgreSqlState.Failed, null, null, error);
		Publish(failed);
		outcome.TrySetResult(failed);
	}

	/// <summary>
	/// A non-Ok result or a missing body becomes an IOException naming the result status and, when
	/// present, the error code and message; a JSON null body becomes InvalidDataException.
	/// </summary>
	static async Task<PostgreSqlStatus> ReadStatusAsync(IServiceSubscription live, CancellationToken token)
	{
		using var body = new MemoryStream(EmptyBody, writable: false);
		var result = await live.InvokeAsync(StatusOperation, body, StatusDeadlineMilliseconds,
			ServiceRequestClass.Standard, token).ConfigureAwait(false);
		if (result.Status != ServiceResultStatus.Ok || result.Body is null)
			throw new IOException($"{StatusOperation} ended with {result.Status}{(result.Error is null ? "" : $" ({result.Error.Code}{(result.Error.Message is null ? "" : ": " + result.Error.Message)})")}.");
		return JsonSerializer.Deserialize<PostgreSqlStatus>(result.Body, InlineJson.Options)
			?? throw new InvalidDataException("The PostgreSQL service returned no status.");
	}

	void OnEvent(EventMessage message)
	{
		// Only signals the monitor, which then does the actual status read.
		if (message.Event == ChangedEvent) changed.Writer.TryWrite(true);
	}

	/// <summary>
	/// Skips a status equal to the current one, and every status once cleanup has begun; the
	/// channel write happens outside the lock.
	/// </summary>
	void Publish(PostgreSqlStatus next)
	{
		lock (gate)
		{
			if (cleanup is not null) return;
			if (next == status) return;
			status = next;
		}
		notifications.Writer.TryWrite(next);
	}

	/// <summary>
	/// Invokes handlers one change at a time in channel order; a handler exception is traced and
	/// the loop goes on.
	/// </summary>
	async Task NotifyAsync()
	{
		await foreach (var change in notifications.Reader.ReadAllAsync().ConfigureAwait(false))
		{
			try { StatusChanged?.Invoke(change); }
			catch (Exception problem) { Trace.TraceError("A PostgreSQL status handler failed. {0}", problem); }
		}
	}

	/// <summary>
	/// Builds an Internal error whose message names the stage and the cause's message, keeping the
	/// cause as the inner exception.
	/// </summary>
	internal static PostgreSqlInlineException StartFailed(string stage, Exception cause) =>
		new(new PostgreSqlError(PostgreSqlErrorKind.Internal, "PostgreSQL could not start during " + stage + ": " + cause.Message), cause);

	static string Unavailable(string reason) =>
		"The PostgreSQL service connection was lost. Existing database connections may be unusable: " + reason + ".";

	/// <summary>
	/// The exit watcher is not awaited; it catches its own exceptions so none go unobserved.
	/// </summary>
	internal static void ObserveLaunch(ServiceLaunchObservation launch) => _ = ObserveExitAsync(launch);

	static async Task ObserveExitAsync(ServiceLaunchObservation launch)
	{
		try
		{
			var exit = await launch.Completion.ConfigureAwait(false);
			if (exit.ExitCode != 0)
				Trace.TraceError("The PostgreSQL service (process {0}) ended with exit code {1}, signal {2}.",
					exit.ProcessId, exit.ExitCode, exit.Signal);
		}
		catch (Exception problem)
		{ Trace.TraceError("The PostgreSQL service's exit could not be observed. {0}", problem); }
	}
}

/// <summary>
/// Builds the installation request from files beside this assembly: the postgresql/service folder
/// holds manifest.json and the payload, and two assembly metadata entries supply the layout id and
/// client build digest.
/// </summary>
internal static class ServicePackage
{
	const string LayoutKey = "PostgreSql.LayoutId";
	const string DigestKey = "PostgreSql.ClientBuildDigest";

	internal static ServicePackageInstallation Installation(string dataFolder)
	{
		var assembly = typeof(ServicePackage).Assembly;
		var root = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? throw new InvalidDataException("The PostgreSQL subscriber library has no physical location."), "postgresql", "service");
		var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
			.ToDictionary(a => a.Key, a => a.Value, StringComparer.Ordinal);
		// A missing or blank metadata value fails with InvalidDataException naming its key.
		string Required(string key) => metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
			? value : throw new InvalidDataException("The PostgreSQL subscriber library is missing " + key + ".");
		var manifest = ServicePackageManifest.Parse(File.ReadAllBytes(Path.Combine(root, "manifest.json")));
		// CreateIfMissing is on here; CopyStoppedAsync turns it off with a with-expression.
		return new ServicePackageInstallation(ServiceFamily.PostgreSql, Required(LayoutKey), Required(DigestKey),
			Path.Combine(root, "payload"), manifest, manifest.BuildDigest(), new ServiceFolders(dataFolder, null, CreateIfMissing: true),
			StoreIdentityReader.Read);
	}
}
