using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;
using Taldenix.Persist;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Builds or receives a new build of the app for a peer and hands it to the installed host's own install action; the host does
/// the verify, install, and restart. This Agent touches neither the host's files nor its process. The outcome is reported back
/// to the peers once the host has finished.
/// </summary>
internal sealed class RemoteHostUpdates : IAsyncDisposable
{
	/// <summary>The message types this class answers.</summary>
	private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
	{
		"host.status",
		"host.update",
		"host.push.begin",
		"host.push.chunk",
		"host.push.end"
	};

	/// <summary>The persistence store that remembers an updated session until its outcome can be reported.</summary>
	internal const string StoreName = "host-updates";

	/// <summary>
	/// The persistence store that holds a pushed build while it arrives, one chunk per record.
	/// </summary>
	internal const string PushStoreName = "host-push";

	/// <summary>The title of the session that carries a pushed update.</summary>
	internal const string SessionTitle = "Remote update";

	/// <summary>The reason an update is refused when this Harness has no Build Tool, which it needs to build the host.</summary>
	internal const string NoBuildTool = "This Harness has no Build Tool; it cannot build an update.";

	/// <summary>The reason an update is refused when the Harness's platform has no installable host form.</summary>
	internal const string NoHostInstall = "This Harness's platform has no host install.";

	/// <summary>The reason an update is refused when its session belongs to a Read only project.</summary>
	internal const string ReadOnlyProject = "Sessions in this project are Read only; an update needs Workspace.";

	/// <summary>The reason a second request is refused while one is running, in either direction.</summary>
	internal const string UpdateRunning = "An update is already running on this Harness.";

	private const string CoreOwner = "agent-ds.core";
	private const string TempLocationKey = "default-temp-location";
	private static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);
	private readonly IHostAdministration administration;
	private readonly IHostBuilds? builds;
	private readonly ISessionManager sessions;
	private readonly IFileAccess files;
	private readonly IPersist persistence;
	private readonly RemoteLink link;
	private readonly string name;
	private readonly TimeProvider time;
	private readonly ILogger logger;
	private readonly CancellationTokenSource lifetime = new();
	private readonly object gate = new();
	private Running? current;
	private Task background = Task.CompletedTask;

	public RemoteHostUpdates(
		IHostAdministration administration,
		IHostBuilds? builds,
		ISessionManager sessions,
		IFileAccess files,
		IPersist persistence,
		RemoteLink link,
		string name,
		TimeProvider time,
		ILogger logger)
	{
		this.administration = administration;
		this.builds = builds;
		this.sessions = sessions;
		this.files = files;
		this.persistence = persistence;
		this.link = link;
		this.name = name;
		this.time = time;
		this.logger = logger;
	}

	/// <summary>Returns whether <paramref name="type" /> is a host request this Plugin handles.</summary>
	public static bool Handles(string type)
	{
		return Types.Contains(type);
	}

	/// <summary>
	/// Discards the chunks of any push that was interrupted, reports any update that finished while this Harness was offline, then
	/// reports again on every connection.
	/// </summary>
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		// The handler is attached before the first report, so a connection that comes up during
		// startup still triggers reporting.
		link.Connected += ReportOutcomesAsync;
		// Any chunk left in the push store belongs to a push cut off by a restart; the in-memory
		// slot is gone, so it can never finish.
		IReadOnlyList<string> stranded = await persistence.EnumerateAsync(PushStoreName, string.Empty, cancellationToken).ConfigureAwait(false);
		foreach (string key in stranded)
			await persistence.DeleteAsync(PushStoreName, key, cancellationToken).ConfigureAwait(false);
		await ReportOutcomesAsync().ConfigureAwait(false);
	}

	/// <summary>Stops reporting outcomes and releases resources.</summary>
	public async ValueTask DisposeAsync()
	{
		link.Connected -= ReportOutcomesAsync;
		Running? running;
		lock (gate)
			running = current;
		// A queued update keeps running after this Agent stops, so the peer is told once more that
		// it is installing, with a five-second limit on that send.
		if (running is { Queued: true })
		{
			using CancellationTokenSource limit = new(TimeSpan.FromSeconds(5));
			await ProgressAsync(running, "installing", null, limit.Token).ConfigureAwait(false);
		}
		// Cancelling the lifetime stops background work and outcome reporting before the chain of
		// jobs is awaited.
		await lifetime.CancelAsync().ConfigureAwait(false);
		try
		{
			await background.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
		}
		lifetime.Dispose();
	}

	/// <summary>Answers a host request from a peer.</summary>
	/// <remarks>
	/// <para>
	/// <c>host.status</c> reads the installed host. <c>host.update</c> builds the host in a new session of the given project;
	/// <c>host.push.begin</c>, <c>host.push.chunk</c>, and <c>host.push.end</c> receive a pushed host chunk by chunk, check its
	/// length and SHA-256, and install it. Only one update runs at a time, from any peer (<see cref="UpdateRunning" />). The work
	/// runs off the dispatch path; this answer only reports refusals and successful queuing.
	/// </para>
	/// </remarks>
	public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
	{
		switch (message.Type)
		{
			case "host.status":
			{
				HostInstallStatus status = await administration.ReadHostInstallAsync(cancellationToken).ConfigureAwait(false);
				await link.SendAsync(from, "host.status", Status(status), message.Id, cancellationToken).ConfigureAwait(false);
				return;
			}
			case "host.update":
			{
				RemoteHostUpdate update = message.Read<RemoteHostUpdate>();
				IHostBuilds builder = builds ?? throw new InvalidOperationException(NoBuildTool);
				string action = administration.HostInstallActionName ?? throw new InvalidOperationException(NoHostInstall);
				await CheckProjectAsync(update.ProjectId, cancellationToken).ConfigureAwait(false);
				// The slot is claimed only after every refusal check, so a refused request never
				// blocks a later one.
				Running updating = Claim(new Running(update.UpdateId, from, update.ProjectId));
				// The reply is only the acceptance; progress and failure arrive later as
				// host.progress messages. An acceptance that cannot be sent releases the slot, so it
				// is not held with no work running.
				try
				{
					await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
				}
				catch
				{
					await ReleaseAsync(updating).ConfigureAwait(false);
					throw;
				}
				Run(updating, token => UpdateAsync(updating, builder, action, token));
				return;
			}
			case "host.push.begin":
			{
				RemoteHostPushBegin begin = message.Read<RemoteHostPushBegin>();
				if (administration.HostInstallActionName is null)
					throw new InvalidOperationException(NoHostInstall);
				HostInstallStatus own = await administration.ReadHostInstallAsync(cancellationToken).ConfigureAwait(false);
				// The arguments are reversed from PushAsync: here this Harness is the destination
				// and the peer's build is the one pushed.
				string? refused = Refusal(name, own.OperatingSystem, own.Build, begin.OperatingSystem, begin.Build);
				if (refused is not null)
					throw new InvalidOperationException(refused);
				if (begin.Length <= 0)
					throw new ArgumentException("The pushed host is empty.");
				await CheckProjectAsync(begin.ProjectId, cancellationToken).ConfigureAwait(false);
				// A push is told apart from a built update by Length > 0, which Pushing relies on;
				// begin refuses a length of zero or less for that reason.
				Running beginning = Claim(new Running(begin.UpdateId, from, begin.ProjectId) { Length = begin.Length });
				// A reply that cannot be sent releases the slot, as the peer gives the push up.
				try
				{
					await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
				}
				catch
				{
					await ReleaseAsync(beginning).ConfigureAwait(false);
					throw;
				}
				return;
			}
			case "host.push.chunk":
			{
				RemoteHostPushChunk chunk = message.Read<RemoteHostPushChunk>();
				Running receiving = Pushing(from, chunk.UpdateId);
				byte[] bytes = chunk.Data ?? [];
				// The chunk must be the next in order, at most 1572864 bytes, and must not carry
				// the total past the length announced at begin; any breach releases the slot and
				// drops every stored chunk, so the peer has to start the push over.
				if (chunk.Index != receiving.Chunks || bytes.Length > 1572864
					|| receiving.Received + bytes.Length > receiving.Length)
				{
					await ReleaseAsync(receiving).ConfigureAwait(false);
					throw new ArgumentException("The pushed host did not arrive intact. Push it again.");
				}

				// The chunk is stored before the hash and counters advance, so a failed save
				// leaves Chunks unchanged and a resend of the same index is still accepted.
				using (MemoryStream content = new(bytes, writable: false))
					await persistence.SaveAsync(PushStoreName, Asset(receiving.UpdateId, receiving.Chunks), content, cancellationToken).ConfigureAwait(false);
				// The hash and counters change under the gate because push.end reads the hash
				// under the same lock.
				lock (gate)
				{
					receiving.Hash.AppendData(bytes);
					receiving.Received += bytes.Length;
					receiving.Chunks++;
				}
				// A reply that cannot be sent releases the slot and the stored chunks, as the peer
				// gives the push up.
				try
				{
					await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
				}
				catch
				{
					await ReleaseAsync(receiving).ConfigureAwait(false);
					throw;
				}
				return;
			}
			case "host.push.end":
			{
				RemoteHostPushEnd end = message.Read<RemoteHostPushEnd>();
				Running received = Pushing(from, end.UpdateId);
				string actual;
				lock (gate)
					actual = Convert.ToHexStringLower(received.Hash.GetCurrentHash());
				// Both the byte count and the digest must match; the digest comparison ignores
				// case because the local hex is lowercase and the peer's may not be.
				if (received.Received != received.Length || !string.Equals(actual, end.Sha256, StringComparison.OrdinalIgnoreCase))
				{
					await ReleaseAsync(received).ConfigureAwait(false);
					throw new ArgumentException("The pushed host did not arrive intact. Push it again.");
				}

				// Complete makes Pushing reject any later chunk or end for this id, so a duplicate
				// end cannot start a second install.
				lock (gate)
					received.Complete = true;
				// A reply that cannot be sent releases the slot and the stored chunks, so the peer
				// can push again.
				try
				{
					await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
				}
				catch
				{
					await ReleaseAsync(received).ConfigureAwait(false);
					throw;
				}
				// The ok goes out before the install starts, so the peer's end request returns
				// while the work continues in the background.
				Run(received, token => InstallPushAsync(received, token));
				return;
			}
			default:
				throw new ArgumentException($"The request type {message.Type} is not a host request.");
		}
	}

	/// <summary>Prepares this Harness's own host archive and sends it to a peer to install.</summary>
	/// <remarks>
	/// The peer must run the same operating system and an older build; the refusal is checked here, before anything is sent, so a
	/// mismatch leaves the peer untouched. The archive is sent in chunks, followed by its SHA-256.
	/// </remarks>
	/// <returns>The <c>UpdateId</c> under which the peer stages the build.</returns>
	public async Task<string> PushAsync(Taldenix.OAuthBroker.Client.RelayClientInfo destination, Guid projectId, CancellationToken cancellationToken)
	{
		RemoteMessage status = await link.RequestAsync(destination.ClientId, "host.status", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
		RemoteHostStatus theirs = status.Expect("host.status").Read<RemoteHostStatus>();
		HostInstallStatus own = await administration.ReadHostInstallAsync(cancellationToken).ConfigureAwait(false);
		// The refusal is checked against the peer's reported status before anything is packed or
		// sent.
		string? refused = Refusal(destination.Name, theirs.OperatingSystem, theirs.Build, own.OperatingSystem, own.Build);
		if (refused is not null)
			throw new InvalidOperationException(refused);

		string updateId = Guid.NewGuid().ToString("D");
		string temp = await TempLocationAsync(administration, cancellationToken).ConfigureAwait(false);
		string archive = Path.Combine(temp, $"remote-push-{updateId}.archive");
		try
		{
			await administration.PackInstalledHostAsync(archive, cancellationToken).ConfigureAwait(false);
			await using FileStream content = File.OpenRead(archive);
			(await link.RequestAsync(destination.ClientId, "host.push.begin",
				new RemoteHostPushBegin(updateId, projectId, content.Length, own.Build, own.OperatingSystem), cancellationToken).ConfigureAwait(false)).Expect("ok");
			string digest = await RemoteUpload.SendChunksAsync(content, async (index, data, token) =>
			{
				(await link.RequestAsync(destination.ClientId, "host.push.chunk", new RemoteHostPushChunk(updateId, index, data), token)
					.ConfigureAwait(false)).Expect("ok");
			}, cancellationToken).ConfigureAwait(false);
			(await link.RequestAsync(destination.ClientId, "host.push.end",
				new RemoteHostPushEnd(updateId, digest), cancellationToken).ConfigureAwait(false)).Expect("ok");
			return updateId;
		}
		finally
		{
			// The archive is deleted on every path, including a refusal from the peer partway
			// through the chunks.
			File.Delete(archive);
		}
	}

	/// <summary>Returns why pushing <paramref name="pushedSystem" /> at build <paramref name="pushedBuild" /> to a host is refused, or null.</summary>
	/// <remarks>
	/// The two hosts must run the same operating system kernel. An older or equal build, or a build that is not a number, is refused
	/// so nothing goes backwards.
	/// </remarks>
	internal static string? Refusal(string destinationName, string destinationSystem, string destinationBuild, string pushedSystem, string pushedBuild)
	{
		if (!string.Equals(Kernel(destinationSystem), Kernel(pushedSystem), StringComparison.OrdinalIgnoreCase))
			return $"{destinationName} runs {destinationSystem}; a build for {pushedSystem} cannot run there.";
		// A build that does not parse as a whole number on either side is refused, so for example
		// "1200" over "1199" passes but "1200" over "1200" or "abc" does not.
		if (!long.TryParse(destinationBuild, CultureInfo.InvariantCulture, out long current) || !long.TryParse(pushedBuild, CultureInfo.InvariantCulture, out long incoming) ||
			incoming <= current)
			return $"{destinationName} already runs build {destinationBuild}; push a newer build.";
		return null;
	}

	private static string Kernel(string system)
	{
		// "macOS 26.1.0 (Darwin 25.1.0)" carries both names; only the kernel is the compatibility fact.
		int at = system.LastIndexOf('(');
		string inner = at >= 0 ? system[(at + 1)..] : system;
		return inner.Split([' ', ')'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? system;
	}

	private static RemoteHostStatus Status(HostInstallStatus status)
	{
		return new RemoteHostStatus(status.Version, status.Build, status.OperatingSystem,
			status.Latest is null ? null : new RemoteHostUpdateState(status.Latest.UpdateId, status.Latest.State, status.Latest.Version, status.Latest.Reason, status.Latest.LogPath));
	}

	private async Task CheckProjectAsync(Guid projectId, CancellationToken cancellationToken)
	{
		ProjectSnapshot project = await sessions.GetProjectAsync(projectId, cancellationToken).ConfigureAwait(false)
			?? throw new KeyNotFoundException($"The project {projectId} does not exist on {name}.");
		if (project.FilePermission == PermissionMode.ReadOnly)
			throw new InvalidOperationException(ReadOnlyProject);
	}

	/// <summary>Takes the slot for an update, or refuses when one is already running in either direction.</summary>
	private Running Claim(Running claimed)
	{
		lock (gate)
		{
			if (current is not null)
				throw new InvalidOperationException(UpdateRunning);
			current = claimed;
		}
		return claimed;
	}

	/// <summary>The running push <paramref name="from" /> named, or throws when there is none.</summary>
	private Running Pushing(string from, string updateId)
	{
		lock (gate)
		{
			if (current is Running running && running.UpdateId == updateId && running.Client == from && running.Length > 0 && !running.Complete)
				return running;
		}
		throw new KeyNotFoundException("No push with that id is in progress. Push the host again.");
	}

	/// <summary>Runs a prepared update in the background, appending it to the chain so dispose drains it.</summary>
	private void Run(Running running, Func<CancellationToken, Task> work)
	{
		CancellationToken token = lifetime.Token;
		Task job = Task.Run(async () =>
		{
			try
			{
				await work(token).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested)
			{
			}
			catch (Exception error) when (error is not OutOfMemoryException)
			{
				// The failure code names the stage that was running, for example
				// "host-update-failed-building".
				string code = FailureCode(running.Stage);
				RemoteLog.Warning(logger, $"The remote update {running.UpdateId} failed with {code}", error);
				await ProgressAsync(running, "failed", $"{code}: {error.Message}", token).ConfigureAwait(false);
				await ReleaseAsync(running).ConfigureAwait(false);
			}
		}, CancellationToken.None);
		// Jobs are chained with WhenAll so DisposeAsync awaits every job started, not only the
		// last one.
		lock (gate)
			background = Task.WhenAll([background, job]);
	}

	/// <summary>Builds the action's folder, then hands it to the host and records the outcome.</summary>
	private async Task UpdateAsync(Running running, IHostBuilds builder, string action, CancellationToken cancellationToken)
	{
		await ProgressAsync(running, "preparing", null, cancellationToken).ConfigureAwait(false);
		SessionSnapshot session = await OpenSessionAsync(running, cancellationToken).ConfigureAwait(false);

		await ProgressAsync(running, "building", null, cancellationToken).ConfigureAwait(false);
		HostBuildResult result = await builder.BuildAsync(session.Id, action, cancellationToken).ConfigureAwait(false);
		if (!result.Succeeded || result.BundlePath is not { } bundle)
			throw new InvalidOperationException((result.Error ?? "The build failed.") + " Log: " + result.LogPath);

		await QueueAsync(running, session.Id, bundle, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Assembles a pushed archive into its session's working directory and hands it to the host.</summary>
	private async Task InstallPushAsync(Running running, CancellationToken cancellationToken)
	{
		await ProgressAsync(running, "receiving", null, cancellationToken).ConfigureAwait(false);
		SessionSnapshot session = await OpenSessionAsync(running, cancellationToken).ConfigureAwait(false);
		IFileScope scope = await files.ForSessionAsync(session.Id, cancellationToken).ConfigureAwait(false)
			?? throw new InvalidOperationException("The update's session is gone.");
		string folder = Path.Combine(session.WorkingDirectory, "remote-update");
		string archive = Path.Combine(folder, "host.archive");
		string bundle = Path.Combine(folder, "host");
		await using (ChunkStream content = new(persistence, PushStoreName, running.UpdateId, running.Chunks))
			await scope.WriteAsync(archive, content, new FileWriteOptions(true, true), cancellationToken).ConfigureAwait(false);
		// The chunks are removed once the archive is written, so they do not outlive the assembled
		// file.
		await DeleteChunksAsync(running).ConfigureAwait(false);

		await administration.UnpackHostAsync(archive, bundle, cancellationToken).ConfigureAwait(false);
		await QueueAsync(running, session.Id, bundle, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Opens the session that carries the update and waits for its workspace.</summary>
	private async Task<SessionSnapshot> OpenSessionAsync(Running running, CancellationToken cancellationToken)
	{
		SessionSnapshot session = await sessions.CreateSessionAsync(running.ProjectId, cancellationToken).ConfigureAwait(false);
		// The session id is recorded as soon as the session exists, before the title and workspace
		// steps that can fail.
		running.SessionId = session.Id;
		try
		{
			await sessions.UpdateSessionAsync(new SessionUpdate(session.Id, session.Revision) { Title = SessionTitle }, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (error is ArgumentException or InvalidOperationException)
		{
			RemoteLog.Warning(logger, $"The remote update session {session.Id} keeps its title", error);
		}
		session = await RemoteFiles.WaitForWorkspaceAsync(sessions, session.Id, null, time, cancellationToken).ConfigureAwait(false);
		await sessions.SelectSessionAsync(session.Id, cancellationToken).ConfigureAwait(false);
		return session.WorkspaceError is { } workspaceError ? throw new InvalidOperationException(workspaceError) : session;
	}

	/// <summary>Hands a prepared bundle to the host and records the outcome where it can be reported later.</summary>
	private async Task QueueAsync(Running running, Guid sessionId, string bundle, CancellationToken cancellationToken)
	{
		HostUpgradeReceipt receipt = await administration.QueueRemoteHostInstallAsync(sessionId, bundle, running.UpdateId, cancellationToken).ConfigureAwait(false);
		if (receipt.State != "failed")
		{
			// The record is saved before the status read and before the slot is marked queued, so
			// the outcome can be reported when the host has already finished, or after a restart
			// of this Agent.
			await persistence.SaveStringAsync(StoreName, running.UpdateId, JsonSerializer.Serialize(new UpdateRecord(running.UpdateId, running.Client, sessionId), RemoteJson.Options), cancellationToken).ConfigureAwait(false);
			try
			{
				HostInstallStatus status = await administration.ReadHostInstallAsync(cancellationToken).ConfigureAwait(false);
				// When the host has already finished this update, the stored outcome is reported
				// at once.
				if (status.Latest is { } latest && latest.UpdateId == running.UpdateId && latest.State != "pending")
				{
					await ReportOutcomesAsync().ConfigureAwait(false);
					return;
				}
			}
			catch (Exception error) when (error is not OutOfMemoryException)
			{
				RemoteLog.Warning(logger, "The update outcome is reported after the host finishes installing", error);
			}

			await ProgressAsync(running, "installing", null, cancellationToken).ConfigureAwait(false);
			// The slot is never released after a successful queue, so no second update is accepted
			// until this Agent restarts.
			running.Queued = true;
			return;
		}

		throw new InvalidOperationException($"The host did not accept the update: {receipt.Message}");
	}

	/// <summary>Reports finished updates to whichever Endpoint now holds the link.</summary>
	/// <remarks>
	/// Every finished update is reported to every client on the link; a client that is unavailable is skipped. The record is
	/// removed once reported, and the session of a successful update is archived.
	/// </remarks>
	private async Task ReportOutcomesAsync()
	{
		try
		{
			CancellationToken cancellationToken = lifetime.Token;
			IReadOnlyList<string> assets = await persistence.EnumerateAsync(StoreName, string.Empty, cancellationToken).ConfigureAwait(false);
			if (assets.Count == 0)
				return;
			HostInstallStatus status = await administration.ReadHostInstallAsync(cancellationToken).ConfigureAwait(false);
			HostInstallOutcome? latest = status.Latest;
			foreach (string asset in assets)
			{
				string? stored = await persistence.ReadStringAsync(StoreName, asset, cancellationToken).ConfigureAwait(false);
				if (stored is null)
					continue;
				UpdateRecord? record = JsonSerializer.Deserialize<UpdateRecord>(stored, RemoteJson.Options);
				// Only the record matching the host's latest finished update is reported; records
				// for other ids stay in the store.
				if (record is null || latest is null || latest.UpdateId != record.UpdateId || latest.State == "pending")
					continue;
				// No client is not a failed read: the outcome survives offline, and reporting begins with the first connection.
				if (link.Peer is null)
					return;
				string stage = latest.State switch
				{
					"updated" => "updated",
					"rolledBack" => "rolledBack",
					_ => "failed"
				};
				RemoteHostProgress progress = new(record.UpdateId, stage, latest.Reason is { } reason ? $"{reason}{(latest.LogPath is { } log ? " Log: " + log : string.Empty)}" : null);
				// A client that is unavailable is skipped, and the record is deleted even when no
				// client received it.
				foreach (RelayClientInfo ack in link.Clients)
				{
					try
					{
						await link.SendAsync(ack.ClientId, "host.progress", progress, cancellationToken: cancellationToken).ConfigureAwait(false);
					}
					catch (RemoteUnavailableException)
					{
					}
				}

				await persistence.DeleteAsync(StoreName, asset, cancellationToken).ConfigureAwait(false);
				// Only a successful update archives its session; a failed or rolled-back session
				// stays open for inspection.
				if (stage == "updated")
					await sessions.ArchiveSessionAsync(record.SessionId, cancellationToken).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
		{
		}
		catch (Exception error) when (error is not OutOfMemoryException)
		{
			RemoteLog.Warning(logger, "The remote update outcomes were not reported", error);
		}
	}

	/// <summary>The transferable reason behind <paramref name="stage" /> when its work fails.</summary>
	internal static string FailureCode(string stage)
	{
		return "host-update-failed-" + stage;
	}

	private async Task ProgressAsync(Running running, string stage, string? text, CancellationToken cancellationToken)
	{
		// The stage is set before sending so a later failure is coded with this stage even if the
		// message is lost.
		running.Stage = stage;
		try
		{
			await link.SendAsync(running.Client, "host.progress", new RemoteHostProgress(running.UpdateId, stage, text), cancellationToken: cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (error is RemoteUnavailableException or OperationCanceledException)
		{
		}
	}

	private async Task ReleaseAsync(Running running)
	{
		lock (gate)
		{
			// The slot is cleared only if it still holds this update, so releasing a stale one
			// cannot free another's claim.
			if (ReferenceEquals(current, running))
				current = null;
		}
		running.Hash.Dispose();
		await DeleteChunksAsync(running).ConfigureAwait(false);
	}

	/// <summary>Removes the chunks that were pushed for <paramref name="running" />.</summary>
	private async Task DeleteChunksAsync(Running running)
	{
		// Deletion ignores cancellation so the chunks are removed even while the Agent shuts down.
		IReadOnlyList<string> chunks = await persistence.EnumerateAsync(PushStoreName, running.UpdateId + "/", CancellationToken.None).ConfigureAwait(false);
		foreach (string chunk in chunks)
			await persistence.DeleteAsync(PushStoreName, chunk, CancellationToken.None).ConfigureAwait(false);
	}

	/// <summary>The folder the app was told to keep its temporary files in.</summary>
	internal static async Task<string> TempLocationAsync(IHostAdministration administration, CancellationToken cancellationToken)
	{
		foreach (AdminSettingsGroup group in (await administration.ReadSettingsAsync(cancellationToken).ConfigureAwait(false)).SelectMany(page => page.Groups))
		{
			if (group.OwnerId != CoreOwner)
				continue;
			if (group.Settings.FirstOrDefault(setting => setting.Definition.Key == TempLocationKey) is not { } setting)
				continue;
			// Only the app-wide value counts, the one with no project; a value set only per
			// project or left empty is not used.
			if (setting.Values.FirstOrDefault(value => value.ProjectId is null)?.Value is { ValueKind: JsonValueKind.String } text &&
				text.GetString() is { Length: > 0 } location)
				return location;
		}
		throw new InvalidOperationException("The app's temporary location is not set.");
	}

	private Task OkAsync(string to, RemoteMessage request, CancellationToken cancellationToken)
	{
		return link.SendAsync(to, "ok", RemoteEmpty.Value, request.Id, cancellationToken);
	}

	private static string Asset(string updateId, int index)
	{
		// Indices are padded to six digits, for example "id/000042", so keys sort in chunk order.
		return updateId + "/" + index.ToString("D6", CultureInfo.InvariantCulture);
	}

	/// <summary>One update in progress, and for a push, the chunks received so far.</summary>
	private sealed class Running(string updateId, string client, Guid projectId)
	{
		public string UpdateId { get; } = updateId;
		public string Client { get; } = client;
		public Guid ProjectId { get; } = projectId;
		public Guid? SessionId { get; set; }
		public string Stage { get; set; } = "preparing";
		public long Length { get; init; }
		public long Received { get; set; }
		public int Chunks { get; set; }
		public bool Complete { get; set; }
		public bool Queued { get; set; }
		public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
	}

	/// <summary>What an updated session remembers so its outcome can be reported, even after a restart.</summary>
	private sealed record UpdateRecord(string UpdateId, string ClientId, Guid SessionId);

	/// <summary>The chunks pushed for an update, read back as one stream.</summary>
	private sealed class ChunkStream(IPersist persistence, string store, string updateId, int count) : Stream
	{
		private int next;
		private Stream? open;

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException();
		public override long Position
		{
			get => throw new NotSupportedException();
			set => throw new NotSupportedException();
		}

		public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
		{
			while (true)
			{
				if (open is null)
				{
					if (next >= count)
						return 0;
					// A missing chunk fails the read rather than yielding a shorter archive.
					open = await persistence.OpenReadAsync(store, Asset(updateId, next++), cancellationToken).ConfigureAwait(false)
						?? throw new IOException("A chunk of the pushed host is missing.");
				}
				int read = await open.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
				if (read > 0)
					return read;
				// An exhausted chunk is closed and the loop opens the next, so a zero-byte chunk
				// never ends the stream early.
				await open.DisposeAsync().ConfigureAwait(false);
				open = null;
			}
		}

		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override async ValueTask DisposeAsync()
		{
			if (open is not null)
				await open.DisposeAsync().ConfigureAwait(false);
			await base.DisposeAsync().ConfigureAwait(false);
		}
	}
}
