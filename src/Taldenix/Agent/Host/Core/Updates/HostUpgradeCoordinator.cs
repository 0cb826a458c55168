/*
 * Runs a host upgrade through a persisted record that moves from Staged to WaitingForDrain,
 * ShutdownRequested, Checking and Started, or ends Failed or RolledBack. QueueAsync verifies and
 * stages a candidate, writes the record and starts DriveAsync in the background. The driver waits
 * for the requester to acknowledge through AcknowledgeReadyAsync, drains work, prepares the
 * restart, starts the installer and asks the host to close. A later host, told it is ready through
 * AttachAsync, runs OnHostReadyAsync once to finish or fail the record the previous process left,
 * using status files in the recovery status directory. Every read-modify-write of the record goes
 * through MutateAsync, which serializes on one semaphore, while the in-process upgrade and its
 * gate lease are held in current under a lock.
 */
namespace Taldenix.Agent.Host.Core.Updates;

using System.Diagnostics;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog;

/// <summary>Accepts and observes one host upgrade in the live host.</summary>
public sealed class HostUpgradeCoordinator : IHostUpgrades, IAsyncDisposable
{
	/// <summary>The receipt text returned when a host upgrade is accepted.</summary>
	internal const string QueuedMessage = "The host upgrade is queued. The app restarts when work finishes.";

	/// <summary>The receipt text returned when the predecessor confirms build finalization.</summary>
	internal const string AcknowledgedMessage =
		"Build finalization acknowledged; the host upgrade remains queued.";

	/// <summary>The longest a prepared upgrade waits for the predecessor to confirm the swap.</summary>
	internal static readonly TimeSpan Deadline = TimeSpan.FromSeconds(60);

	private readonly IHostUpgradePlatform platform;
	private readonly ICoreSessions sessions;
	private readonly HostCodeUpgradeGate gate;
	private readonly PendingPrompts prompts;
	private readonly IHostUpgradeRecordStore records;
	private readonly TimeProvider time;
	private readonly WorkStops workStops;
	private readonly IPluginManagementLifecycle plugins;
	private readonly CoreSettings settings;
	private readonly ILogger logger;
	private readonly HostInstallRecovery recovery;
	/// <summary>
	/// Serializes every read-modify-write of the record in MutateAsync. It is not reentrant, so a
	/// change passed to MutateAsync must not call MutateAsync again.
	/// </summary>
	private readonly SemaphoreSlim mutation = new(1, 1);
	/// <summary>
	/// Cancelled by DisposeAsync to end the background driver's waits, and its
	/// IsCancellationRequested also marks the coordinator as disposed.
	/// </summary>
	private readonly CancellationTokenSource stopping = new();
	/// <summary>
	/// Guards current and the Driver assignment, so AcknowledgeReadyAsync, Release and DisposeAsync
	/// see a consistent upgrade.
	/// </summary>
	private readonly Lock active = new();
	/// <summary>
	/// The upgrade this process accepted and is driving. It holds the gate lease until Release
	/// clears it.
	/// </summary>
	private Upgrade? current;
	/// <summary>
	/// Set to 1 by the first OnHostReadyAsync call, so recovery runs at most once per coordinator
	/// however many readiness changes arrive.
	/// </summary>
	private int readyHandled;
	/// <summary>
	/// The lifetime subscription from AttachAsync, disposed in DisposeAsync so no readiness
	/// callback runs after shutdown.
	/// </summary>
	private IAsyncDisposable? readiness;

	public HostUpgradeCoordinator(IHostUpgradePlatform platform, ICoreSessions sessions,
		HostCodeUpgradeGate gate, PendingPrompts prompts, IHostUpgradeRecordStore records,
		WorkStops workStops, CoreSettings settings, TimeProvider time, ILogger logger,
		HostInstallRecovery recovery, IPluginManagementLifecycle plugins)
	{
		this.plugins = plugins;
		this.platform = platform;
		this.sessions = sessions;
		this.gate = gate;
		this.prompts = prompts;
		this.records = records;
		this.time = time;
		this.workStops = workStops;
		this.settings = settings;
		this.logger = logger.ForContext<HostUpgradeCoordinator>();
		this.recovery = recovery;
	}

	/// <inheritdoc />
	public Task<HostUpgradeReceipt> QueueAsync(ConversationCommandSource caller, HostUpgradeRequest request,
		CancellationToken cancellationToken = default)
	{
		// The requester is the caller's owner, run and invocation. AcknowledgeReadyAsync later
		// requires exactly this triple, and DriveAsync waits on this run to settle.
		ArgumentNullException.ThrowIfNull(caller);
		// A null updateId marks the upgrade as agent-requested. That enables the confirmation
		// prompt, scopes the work stop to the session and allows an outcome notice to be queued to
		// it.
		return QueueAsync(new HostUpgradeRequester(caller.Owner, caller.RunId, caller.InvocationId), request, null,
			cancellationToken);
	}

	/// <summary>Queues a host upgrade requested from the settings user interface, which is no session's run.</summary>
	public Task<HostUpgradeReceipt> QueueForSessionAsync(Guid sessionId, HostUpgradeRequest request, string updateId,
		CancellationToken cancellationToken)
	{
		// The update id serves as the invocation id and Guid.Empty as the run id, so no
		// conversation run can match this requester in AcknowledgeReadyAsync.
		ArgumentException.ThrowIfNullOrWhiteSpace(updateId);
		return QueueAsync(new HostUpgradeRequester(new ConversationOwner(sessionId), Guid.Empty, updateId),
			request, updateId, cancellationToken);
	}

	/// <summary>Reads the record the life-cycle table names, whatever a projection has cached.</summary>
	public Task<HostUpgradeRecord?> ReadLatestAsync(CancellationToken cancellationToken) =>
		ReadCurrentAsync(cancellationToken);

	private async Task<HostUpgradeReceipt> QueueAsync(HostUpgradeRequester requester, HostUpgradeRequest request,
		string? updateId, CancellationToken cancellationToken)
	{
		// Cheap checks run first. Platform, install and request shape are refused before any
		// session lookup, staging or lease is taken.
		ArgumentNullException.ThrowIfNull(request);
		if (!platform.IsSupported)
			throw Refusal(HostUpgradeErrorKind.PlatformUnavailable);
		if (!platform.IsInstalledHost)
			throw Refusal(HostUpgradeErrorKind.HostNotInstalled);
		if (!IsWellFormed(request))
			throw Refusal(HostUpgradeErrorKind.InvalidRequest);
		var session = await sessions.GetSessionAsync(requester.Owner.Id, cancellationToken).ConfigureAwait(false);
		// A missing session passes this check. It is then refused by the open-session check below,
		// which also refuses a deleted one.
		if (session?.RequestedPolicy.Mode == PermissionMode.Ask)
			throw Refusal(HostUpgradeErrorKind.Forbidden);
		// An update the settings dialog queued for a session that has since been deleted is refused. The
		// accept paths still establish no authority of their own: they either introduce the record for an
		// open session or refuse.
		if (!(await sessions.IsSessionOpenAsync(requester.Owner.Id, cancellationToken).ConfigureAwait(false)))
		{
			logger.Warning("A host install requested by session {SessionId} was refused: {Reason}",
				requester.Owner.Id, "The session is not open.");
			throw new HostUpgradeException(new HostUpgradeError(HostUpgradeErrorKind.Forbidden,
				HostUpgradeError.For(HostUpgradeErrorKind.Forbidden).Message + " The session is not open."));
		}

		var id = Guid.NewGuid();
		// The gate admits one host upgrade at a time. Once entered, the lease must be disposed on
		// every path: by AbandonAsync before the record reaches WaitingForDrain, or by Release
		// afterwards.
		if (!gate.TryEnterHost(id, out var lease))
			throw Refusal(HostUpgradeErrorKind.UpgradePending);
		HostUpgradeStage? stage = null;
		var recorded = false;
		var accepted = false;
		try
		{
			// A nonterminal record left by an earlier upgrade blocks a new one even when the gate
			// is free, for example a record a previous process left in Checking.
			var previous = await ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
			if (previous is not null && !previous.IsTerminal)
				throw Refusal(HostUpgradeErrorKind.UpgradePending);
			// Step turns any failure other than a HostUpgradeException or cancellation into a
			// refusal of the named kind, with the cause appended to its message.
			var candidate = await Step(() => platform.VerifyCandidateAsync(request.CandidatePath, cancellationToken), HostUpgradeErrorKind.InvalidHostCandidate).ConfigureAwait(false);
			stage = await Step(() => platform.StageAsync(id, candidate, cancellationToken), HostUpgradeErrorKind.UpgradeFailed).ConfigureAwait(false);
			// The record is checked again under the semaphore, because another writer could have
			// introduced a nonterminal record while the candidate was verified and staged. A
			// terminal predecessor is archived before it is replaced, so FindAsync can still find
			// it by id.
			await MutateAsync(async latest =>
			{
				if (latest is not null && !latest.IsTerminal)
					throw Refusal(HostUpgradeErrorKind.UpgradePending);
				if (latest is not null)
					await records.ArchiveAsync(latest, CancellationToken.None).ConfigureAwait(false);
				await records.WriteCurrentAsync(NewRecord(stage, requester, updateId), CancellationToken.None)
					.ConfigureAwait(false);
			}, cancellationToken).ConfigureAwait(false);
			// From here on a failure before the next write deletes the Staged record as well as
			// the stage, because AbandonAsync is told the record exists.
			accepted = true;
			// Only agent-requested upgrades are confirmed, and only when the setting asks for it.
			// Settings-dialog upgrades have already been chosen by the user.
			var confirm = updateId is null &&
				await settings.ReadAskForHostUpgradeAsync(cancellationToken).ConfigureAwait(false);
			if (confirm)
				await ConfirmAsync(requester.Owner, session, stage, cancellationToken).ConfigureAwait(false);
			// A cancellation during or after the prompt still abandons here, before the record
			// moves on, so nothing is left staged.
			cancellationToken.ThrowIfCancellationRequested();

			var upgrade = new Upgrade(id, lease);
			// The move to WaitingForDrain is a compare-and-set on id and Staged state. It uses no
			// cancellation so the write is not torn once begun, and it sets the acknowledgment
			// deadline counted from now.
			await MutateAsync(async _ =>
			{
				if (_ is null || _.Id != id || _.State != HostUpgradeState.Staged)
					throw Refusal(HostUpgradeErrorKind.StateUnavailable);
				await records.WriteCurrentAsync(_ with
				{
					State = HostUpgradeState.WaitingForDrain,
					ReadinessDeadlineUtc = time.GetUtcNow() + Deadline,
				}, CancellationToken.None).ConfigureAwait(false);
			}, CancellationToken.None).ConfigureAwait(false);
			// From this point the catch no longer abandons. The record and lease belong to the
			// driver, and failures are handled by FailAsync.
			recorded = true;
			// current is published before the driver starts, so an acknowledgment that arrives
			// next can signal Ready. The driver also re-reads the record, so an acknowledgment
			// written before current was set is not lost.
			using (var scope = active.EnterScope())
			{
				current = upgrade;
				// Suppressing flow keeps the caller's ambient execution context, such as
				// async-local values, out of the long-running driver task.
				using (ExecutionContext.SuppressFlow())
					upgrade.Driver = Task.Run(() => DriveAsync(upgrade, stage, requester), CancellationToken.None);
			}
			logger.Information("Host upgrade {UpgradeId} to {Version} ({Build}) is queued", id, stage.Version,
				stage.Build);
			return new HostUpgradeReceipt(id, StateName(HostUpgradeState.WaitingForDrain), QueuedMessage,
				stage.Version, stage.Build);
		}
		catch
		{
			if (!recorded)
				await AbandonAsync(id, stage is not null, accepted, lease).ConfigureAwait(false);
			throw;
		}
	}

	/// <inheritdoc />
	public async Task<HostUpgradeReceipt> AcknowledgeReadyAsync(ConversationCommandSource caller, Guid upgradeId,
		CancellationToken cancellationToken = default)
	{
		// Only the platform check is repeated here. The install and session-open checks were made
		// when the upgrade was queued.
		ArgumentNullException.ThrowIfNull(caller);
		if (!platform.IsSupported)
			throw Refusal(HostUpgradeErrorKind.PlatformUnavailable);
		// The id may name an archived record, so a late acknowledgment of an upgrade that already
		// finished returns its receipt or refusal instead of InvalidRequest.
		var record = await FindAsync(upgradeId, cancellationToken).ConfigureAwait(false) ??
			throw Refusal(HostUpgradeErrorKind.InvalidRequest);
		var requester = new HostUpgradeRequester(caller.Owner, caller.RunId, caller.InvocationId);
		// Requester equality compares owner, run and invocation, so only the exact invocation that
		// queued the upgrade can acknowledge it.
		if (record.Requester != requester)
			throw Refusal(HostUpgradeErrorKind.Forbidden);
		var session = await sessions.GetSessionAsync(caller.Owner.Id, cancellationToken).ConfigureAwait(false);
		if (session?.RequestedPolicy.Mode == PermissionMode.Ask)
			throw Refusal(HostUpgradeErrorKind.Forbidden);
		// Acknowledging twice is idempotent and returns the current receipt without writing.
		if (record.CallerReady)
			return Receipt(record);
		if (record.State == HostUpgradeState.Failed)
			throw Refusal(HostUpgradeErrorKind.UpgradeFailed);
		if (record.State != HostUpgradeState.WaitingForDrain)
			throw Refusal(HostUpgradeErrorKind.InvalidRequest);
		var now = time.GetUtcNow();
		// A deadline already passed is refused here even though the driver may not yet have failed
		// the record.
		if (record.ReadinessDeadlineUtc is { } deadline && now >= deadline)
			throw Refusal(HostUpgradeErrorKind.UpgradeFailed);
		cancellationToken.ThrowIfCancellationRequested();

		HostUpgradeRecord? written = null;
		// The state is checked again under the semaphore, because the driver or FailAsync may have
		// moved the record since it was read above.
		await MutateAsync(async _ =>
		{
			if (_ is null || _.Id != upgradeId)
				throw Refusal(HostUpgradeErrorKind.UpgradeFailed);
			if (_.CallerReady)
				written = _;
			else if (_.State != HostUpgradeState.WaitingForDrain)
				throw Refusal(HostUpgradeErrorKind.UpgradeFailed);
			else
			{
				written = _ with { CallerReady = true };
				await records.WriteCurrentAsync(written, CancellationToken.None).ConfigureAwait(false);
			}
		}, CancellationToken.None).ConfigureAwait(false);

		// Waking the driver comes after the write, so the driver's re-read after waking always
		// sees CallerReady.
		using (var scope = active.EnterScope())
			if (current?.Id == upgradeId)
				current.Ready.TrySetResult();
		return Receipt(written!);
	}

	/// <inheritdoc />
	public async Task OnHostReadyAsync(CancellationToken cancellationToken = default)
	{
		// Interlocked.Exchange makes the once-only guard hold even when the lifetime callback and
		// AttachAsync call this concurrently.
		if (Interlocked.Exchange(ref readyHandled, 1) != 0)
			return;
		if (!platform.IsSupported || !platform.IsInstalledHost)
			return;
		var record = await ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
		// With no live record, a swap the previous host confirmed but never recorded may still
		// need its serve check.
		if (record is null || record.IsTerminal)
			await CheckUnrecordedSwapAsync(record?.Id, cancellationToken).ConfigureAwait(false);
		// Nothing is left to recover when no record exists. A nonterminal record whose ParentPid
		// is this process belongs to the upgrade this host is still driving, not to a predecessor.
		// A terminal record of this process falls through so an unreported outcome is still
		// reported.
		if (record is null || record.ParentPid == Environment.ProcessId && !record.IsTerminal)
			return;
		var status = recovery.Status.StatusDirectory;
		// A pending restore refuses the upgrade, but a pending check does not. The installed build may already be
		// the requested one, and the check that applies it is the predecessor's to perform, either when it starts
		// or as the recovery that follows a check failure.
		if (!record.IsTerminal)
		{
			// A no-restore file for this upgrade fails it with the file's text as the check
			// failure, and the staged files are discarded.
			var refusal = HostInstallFiles.ReadText(HostInstallFiles.NoRestore(status, record.Id));
			if (refusal is not null)
			{
				await FailAsync(record.Id, HostUpgradeError.For(HostUpgradeErrorKind.UpgradeFailed), null, refusal)
					.ConfigureAwait(false);
				await DiscardStageQuietlyAsync(record.Id).ConfigureAwait(false);
				return;
			}
		}
		if (!record.IsTerminal)
		{
			// A rollback status for this upgrade means the previous build is installed again. The
			// record becomes RolledBack with the status reason, unless it changed or became
			// terminal meanwhile.
			var rollback = recovery.Status.Read(record.Id);
			if (rollback is not null)
			{
				await MutateAsync(async latest =>
				{
					if (latest?.Id != record.Id || latest.IsTerminal)
						return;
					await records.WriteCurrentAsync(latest with
					{
						State = HostUpgradeState.RolledBack,
						CheckFailure = rollback.Reason,
					}, CancellationToken.None).ConfigureAwait(false);
				}, cancellationToken).ConfigureAwait(false);
				logger.Warning("Host upgrade {UpgradeId}: build {Build} {Reason}; the previous build is back",
					record.Id, rollback.Build, rollback.Reason);
				await DiscardStageQuietlyAsync(record.Id).ConfigureAwait(false);
				await ReportOutcomeAsync(record.Id).ConfigureAwait(false);
				return;
			}
		}
		switch (record.State)
		{
			case HostUpgradeState.ShutdownRequested:
				// Without a swap file the installer never confirmed the swap, so the installed
				// build decides the outcome. With one, the installed build is checked by serving.
				if (HostInstallFiles.ReadSwap(status, record.Id) is null)
				{
					await DecideInstallAsync(record, cancellationToken).ConfigureAwait(false);
					return;
				}

				await CheckInstallAsync(record, cancellationToken).ConfigureAwait(false);
				return;
			case HostUpgradeState.Checking:
				// A Checking record without a swap file is left as it is.
				if (HostInstallFiles.ReadSwap(status, record.Id) is not null)
					await CheckInstallAsync(record, cancellationToken).ConfigureAwait(false);
				return;
			case HostUpgradeState.Staged:
			// A predecessor that stopped before ShutdownRequested never got its drain confirmed,
			// so its upgrade cannot proceed and is failed.
			case HostUpgradeState.WaitingForDrain:
				await FailAsync(record.Id, HostUpgradeError.For(HostUpgradeErrorKind.HostDrainUnconfirmed), null)
					.ConfigureAwait(false);
				return;
			case HostUpgradeState.Failed:
			case HostUpgradeState.RolledBack:
				// Covers a process that ended between writing a terminal state and marking the
				// outcome reported.
				if (!record.OutcomeReported)
					await ReportOutcomeAsync(record.Id).ConfigureAwait(false);
				break;
		}
	}

	/// <summary>
	/// A stage that cannot be removed is only logged, so cleanup never changes an outcome already
	/// recorded.
	/// </summary>
	private async Task DiscardStageQuietlyAsync(Guid upgradeId)
	{
		try
		{
			await platform.DiscardStageAsync(upgradeId, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception error)
		{
			logger.Warning(error, "Host upgrade {UpgradeId} could not remove its stage", upgradeId);
		}
	}

	private async Task DecideInstallAsync(HostUpgradeRecord record, CancellationToken cancellationToken)
	{
		// A live installer may still be working, so no decision is made and the record stays in
		// ShutdownRequested. IsRunning counts an unreadable process as running.
		if (record.InstallerPid is { } pid && IsRunning(pid))
			return;
		var installed = await platform.ReadInstalledBuildAsync(cancellationToken).ConfigureAwait(false);
		// The installed build matching the requested one means the install landed, so the record
		// moves to Started. The transition refuses if the record has left ShutdownRequested.
		if (installed == record.Build)
		{
			await TransitionAsync(record.Id, HostUpgradeState.ShutdownRequested,
				latest => latest with { State = HostUpgradeState.Started }, cancellationToken).ConfigureAwait(false);
			logger.Information("Host upgrade {UpgradeId} started build {Build}", record.Id, record.Build);
			await DiscardStageQuietlyAsync(record.Id).ConfigureAwait(false);
		}
		else
		{
			// The previous build still being installed means the install did not apply, giving
			// UpgradeFailed. Any other build gives StateUnavailable. The text of the Failed status
			// file, if there is one, becomes the check failure.
			var kind = installed == record.PreviousBuild
				? HostUpgradeErrorKind.UpgradeFailed
				: HostUpgradeErrorKind.StateUnavailable;
			await FailAsync(record.Id, HostUpgradeError.For(kind), null,
				HostInstallFiles.ReadText(HostInstallFiles.Failed(recovery.Status.StatusDirectory, record.Id)))
				.ConfigureAwait(false);
		}
	}

	private async Task CheckInstallAsync(HostUpgradeRecord record, CancellationToken cancellationToken)
	{
		// The swapper is not allowed to check an install that never happened, however its own check was handed to
		// it: that is what refusing to restore the previous build against an installed build it does not have is.
		var installed = await platform.ReadInstalledBuildAsync(cancellationToken).ConfigureAwait(false);
		// A check is only run against the requested build. Any other installed build fails the
		// record without checking.
		if (installed != record.Build)
		{
			await FailAsync(record.Id, HostUpgradeError.For(HostUpgradeErrorKind.StateUnavailable), null, null)
				.ConfigureAwait(false);
			return;
		}

		// The record moves to Checking before the check starts, so a host that dies during the
		// check resumes in the Checking case of OnHostReadyAsync.
		if (record.State != HostUpgradeState.Checking)
			await TransitionAsync(record.Id, record.State,
				latest => latest with { State = HostUpgradeState.Checking }, cancellationToken).ConfigureAwait(false);

		string? failure;
		try
		{
			// A null result means the check passed. Any other exception becomes the failure text,
			// while cancellation propagates and leaves the record in Checking.
			failure = await recovery.ServeCheck(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			failure = "The serve check failed: " + error.Message;
		}

		var status = recovery.Status.StatusDirectory;
		if (failure is null)
		{
			// The empty Serving file records that this build passed its check.
			HostInstallFiles.WriteText(HostInstallFiles.Serving(status, record.Id), string.Empty);
			await TransitionAsync(record.Id, HostUpgradeState.Checking,
				latest => latest with { State = HostUpgradeState.Started }, cancellationToken).ConfigureAwait(false);
			logger.Information("Host upgrade {UpgradeId} started build {Build} and passed its check", record.Id,
				record.Build);
			await DiscardStageQuietlyAsync(record.Id).ConfigureAwait(false);
			return;
		}

		// The Failed file carries the failure text to the swapper, and DecideInstallAsync reads it
		// back later.
		HostInstallFiles.WriteText(HostInstallFiles.Failed(status, record.Id), failure);
		logger.Error("Host upgrade {UpgradeId}: build {Build} did not pass its check: {Failure}", record.Id,
			record.Build, failure);
		// With the installer still alive, this host records the failure and exits through
		// recovery.Exit, leaving the record nonterminal so the restore can be observed by a later
		// host.
		if (record.InstallerPid is { } pid && IsRunning(pid))
		{
			// The swapper deletes the failure after it restores; recovery is then observed with the others.
			await MutateAsync(async latest =>
			{
				if (latest?.Id != record.Id || latest.IsTerminal)
					return;
				await records.WriteCurrentAsync(latest with { CheckFailure = failure }, CancellationToken.None)
					.ConfigureAwait(false);
			}, CancellationToken.None).ConfigureAwait(false);
			recovery.Exit();
			return;
		}

		// The build applied at login and is now being checked by a fresh host with no swapper to restore it from.
		// The old binaries are gone, so the failure names what is left: the update's logs and those of the checks.
		await FailAsync(record.Id, HostUpgradeError.For(HostUpgradeErrorKind.UpgradeFailed), null, failure)
			.ConfigureAwait(false);
	}

	// A serve check is only handed to a swapper that the swap was confirmed to. A host killed inside a confirmed
	// but unrecorded swap wrote its record last, so it is absent here: this host then checks the installed binary
	// itself, because no other host will.
	private async Task CheckUnrecordedSwapAsync(Guid? recorded, CancellationToken cancellationToken)
	{
		var status = recovery.Status.StatusDirectory;
		// Only swaps within HostInstallWatch.ReadyLimit of now are considered. Older ones are left
		// alone.
		var watched = time.GetUtcNow() - HostInstallWatch.ReadyLimit;
		// The candidate is the newest swap that is not the recorded upgrade and has no decision
		// file yet.
		var unrecorded = HostInstallFiles.ReadSwaps(status)
			.Where(swap => swap.UpgradeId != recorded && swap.SwappedAt > watched &&
				!HostInstallFiles.IsDecided(status, swap.UpgradeId))
			.OrderByDescending(swap => swap.SwappedAt)
			.FirstOrDefault();
		if (unrecorded is null)
			return;

		string? failure;
		try
		{
			failure = await recovery.ServeCheck(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			failure = "The serve check failed: " + error.Message;
		}

		if (failure is null)
		{
			// Writing Serving decides the swap, so IsDecided excludes it from later scans.
			HostInstallFiles.WriteText(HostInstallFiles.Serving(status, unrecorded.UpgradeId), string.Empty);
			logger.Information("Host install {UpgradeId} with no upgrade record passed its check",
				unrecorded.UpgradeId);
			return;
		}

		// No record names the update to restore, its prompts are gone, and the predecessor exited with the host.
		// The build is recorded as failed instead of being left to pass as running: a later host retires the file
		// and backs out completions that wait for a swapper, by which the update is abandoned rather than restored.
		HostInstallFiles.WriteText(HostInstallFiles.Failed(status, unrecorded.UpgradeId), failure);
		logger.Error("Host install {UpgradeId} with no upgrade record did not pass its check: {Failure}",
			unrecorded.UpgradeId, failure);
		// recovery.Exit is called after the Failed file is written, so the failure is on disk
		// before this host leaves.
		recovery.Exit();
	}

	private static bool IsRunning(int pid)
	{
		try
		{
			// Process.GetProcessById throws ArgumentException when no process has the id, so that
			// case alone counts as not running.
			using var process = Process.GetProcessById(pid);
			return !process.HasExited;
		}
		catch (ArgumentException)
		{
			return false;
		}
		catch
		{
			// Any other failure, such as one reading the process state, counts as running, so no
			// decision is made from uncertain information.
			return true;
		}
	}

	/// <summary>Begins observing lifetime readiness and recovering any nonterminal upgrade record.</summary>
	public async Task AttachAsync(ApplicationLifetime lifetime, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(lifetime);
		// The subscription is taken before the current state is read, so a readiness change
		// between the two is still seen. The once-only guard in OnHostReadyAsync makes the second
		// call return at once.
		readiness = await lifetime.SubscribeChangesAsync(async token =>
		{
			if ((await lifetime.GetStateAsync(token).ConfigureAwait(false)).IsReady)
				await OnHostReadyAsync(token).ConfigureAwait(false);
		}, cancellationToken).ConfigureAwait(false);
		if ((await lifetime.GetStateAsync(cancellationToken).ConfigureAwait(false)).IsReady)
			await OnHostReadyAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async ValueTask DisposeAsync()
	{
		// A second dispose returns at once, because the first has already cancelled stopping.
		if (stopping.IsCancellationRequested)
			return;

		// Cancelling first ends the driver's acknowledgment wait, run settlement and install
		// steps. The driver then swallows cancellations it recognizes as stopping.
		await stopping.CancelAsync().ConfigureAwait(false);
		if (readiness is not null)
			await readiness.DisposeAsync().ConfigureAwait(false);
		Task driver;
		using (var scope = active.EnterScope())
			driver = current?.Driver ?? Task.CompletedTask;
		try
		{
			await driver.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
		}

		// The semaphore and token source are disposed only after the driver has finished, because
		// the driver uses both.
		stopping.Dispose();
		mutation.Dispose();
	}

	private async Task DriveAsync(Upgrade upgrade, HostUpgradeStage stage, HostUpgradeRequester requester)
	{
		// Only stopping is observed. The queue call's token has no effect once the upgrade is
		// accepted.
		var stop = stopping.Token;
		HostRestartPreparation? restart = null;
		Guid? workStop = null;
		// The error kind for unexpected exceptions starts as HostDrainUnconfirmed and becomes
		// UpgradeFailed once the restart is prepared. A PrepareHostRestartAsync that hits its
		// 60-second deadline throws a cancellation that is not stopping, so it still reports
		// HostDrainUnconfirmed.
		var failure = HostUpgradeErrorKind.HostDrainUnconfirmed;
		try
		{
			var record = await ReadCurrentAsync(stop).ConfigureAwait(false) ??
				throw Refusal(HostUpgradeErrorKind.StateUnavailable);
			if (!record.CallerReady)
			{
				// The remaining window comes from the stored deadline. If it is already past, the
				// record is only re-read.
				var left = record.ReadinessDeadlineUtc!.Value - time.GetUtcNow();
				if (left > TimeSpan.Zero)
					await Task.WhenAny(upgrade.Ready.Task, Task.Delay(left, time, stop))
						.ConfigureAwait(false);
				stop.ThrowIfCancellationRequested();
				record = await ReadCurrentAsync(stop).ConfigureAwait(false) ??
					throw Refusal(HostUpgradeErrorKind.StateUnavailable);
				if (!record.CallerReady)
					throw Refusal(HostUpgradeErrorKind.HostDrainUnconfirmed);
			}

			await sessions.WaitForRunSettlementAsync(requester.Owner.Id, requester.RunId, stop)
				.ConfigureAwait(false);
			// The lease may already have been released by a FailAsync from another path. In that
			// case this upgrade no longer owns the gate and stops.
			if (!gate.IsHostOwner(upgrade.Id))
				throw Refusal(HostUpgradeErrorKind.StateUnavailable);
			var operation = WorkStopOperation.HostUpgrade;
			var key = $"Upgrade to Taldenix {record.Version} ({record.Build})";
			workStop = await workStops.StopWorkAsync(operation, key, true, null,
				record.UpdateId is null ? requester.Owner.Id : null, stop).ConfigureAwait(false);
			// The deadline token source uses the injected clock, so tests driving TimeProvider
			// control this limit.
			using var deadline = new CancellationTokenSource(Deadline, time);
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, stop);
			restart = await sessions.PrepareHostRestartAsync(upgrade.Id, linked.Token).ConfigureAwait(false);
			failure = HostUpgradeErrorKind.UpgradeFailed;
			await plugins.PrepareHostInstallAsync(upgrade.Id, stop).ConfigureAwait(false);
			// ShutdownRequested is written before the installer starts, so a later host knows an
			// install may have begun.
			await TransitionAsync(upgrade.Id, HostUpgradeState.WaitingForDrain,
				latest => latest with { State = HostUpgradeState.ShutdownRequested }, stop).ConfigureAwait(false);
			var installer = await platform.StartInstallerAsync(stage, stop).ConfigureAwait(false);
			try
			{
				// The installer's process id is recorded so a later host can tell whether it is
				// still running.
				await TransitionAsync(upgrade.Id, HostUpgradeState.ShutdownRequested,
					latest => latest with { InstallerPid = installer }, CancellationToken.None).ConfigureAwait(false);
				platform.RequestOrderlyShutdown(stage);
			}
			catch (Exception) when (!stop.IsCancellationRequested)
			{
				// If recording the pid or requesting shutdown fails while not stopping, the
				// just-started installer is stopped before the failure is handled.
				await platform.StopInstallerAsync(upgrade.Id, installer, CancellationToken.None).ConfigureAwait(false);
				throw;
			}

			logger.Information("Host upgrade {UpgradeId} requested the close", upgrade.Id);
		}
		catch (OperationCanceledException) when (stop.IsCancellationRequested)
		{
		}
		catch (WorkStopCancelledException)
		{
			logger.Information("Host upgrade {UpgradeId} was cancelled while running work wrapped up", upgrade.Id);
			// A work stop cancelled by its user becomes UpgradeNotApproved and the prepared
			// restart, if any, is cancelled.
			await FailAsync(upgrade.Id, HostUpgradeError.For(HostUpgradeErrorKind.UpgradeNotApproved), restart)
				.ConfigureAwait(false);
		}
		catch (Exception error)
		{
			// The work stop is ended only when one was started. Ending it cannot turn a failure
			// into a different one.
			if (workStop is { } request)
				await EndWorkStopQuietlyAsync(request).ConfigureAwait(false);
			// A refusal keeps its own kind and message. Other errors take the current phase's kind
			// with the cause appended.
			var upgradeError = error is HostUpgradeException typed
				? typed.Error
				: new HostUpgradeError(failure, HostUpgradeError.For(failure).Message + " It failed " +
					ExceptionLogText.Cause(error));
			logger.Warning(error, "Host upgrade {UpgradeId} failed with {Kind}: {Reason}", upgrade.Id,
				upgradeError.Kind, upgradeError.Message);
			await FailAsync(upgrade.Id, upgradeError, restart).ConfigureAwait(false);
		}
	}

	private async Task EndWorkStopQuietlyAsync(Guid request)
	{
		try
		{
			await workStops.EndAsync(request, false, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception error)
		{
			logger.Warning("Host upgrade could not end work-stop request {RequestId}: {ErrorDetails}", request,
				LiveDiagnostics.ExceptionText(error));
		}
	}

	private async Task FailAsync(Guid id, HostUpgradeError error, HostRestartPreparation? preparation,
		string? checkFailure = null)
	{
		// Holds the state the record was in when it failed, so the notice can say during which
		// stage.
		HostUpgradeState? during = null;
		try
		{
			await MutateAsync(async record =>
			{
				// An upgrade that changed or is already terminal is left untouched, so a late
				// failure never overwrites a recorded outcome.
				if (record?.Id != id || record.IsTerminal)
					return;
				during = record.State;
				await records.WriteCurrentAsync(record with
				{
					State = HostUpgradeState.Failed,
					OutcomeReported = false,
					Error = HostUpgradeRecordError.Of(error),
					CheckFailure = checkFailure,
				}, CancellationToken.None).ConfigureAwait(false);
			}, CancellationToken.None).ConfigureAwait(false);
		}
		finally
		{
			// The finally makes restart cancellation and lease release happen even if the record
			// write throws. The outcome report is then skipped by the exception.
			if (preparation is not null)
				await sessions.CancelHostRestartAsync(preparation.Id, CancellationToken.None)
					.ConfigureAwait(false);
			Release(id);
		}

		await ReportOutcomeAsync(id, during).ConfigureAwait(false);
	}

	private async Task ReportOutcomeAsync(Guid id, HostUpgradeState? during = null)
	{
		try
		{
			var record = await ReadCurrentAsync(CancellationToken.None).ConfigureAwait(false);
			// Only a matching Failed or RolledBack record not yet reported is reported. A record
			// that moved on or was replaced is skipped.
			if (record is not { State: HostUpgradeState.Failed or HostUpgradeState.RolledBack, OutcomeReported: false } ||
				record.Id != id)
				return;
			var session = record.Requester.Owner.Id;
			// A notice goes only to the session of an agent-requested upgrade that still exists
			// and is not in Ask mode. Otherwise the outcome is still marked reported, so it is not
			// retried.
			if (record.UpdateId is null)
			{
				var open = await sessions.GetSessionAsync(session, CancellationToken.None).ConfigureAwait(false);
				if (open is not null && open.RequestedPolicy.Mode != PermissionMode.Ask)
				{
					await sessions.EnqueueApplicationInputAsync(session, OutcomeNotice(record, during),
						CancellationToken.None).ConfigureAwait(false);
				}
			}

			// Marking reported is separate from sending, so a crash between the two can send the
			// notice again after a restart.
			await MutateAsync(async latest =>
			{
				if (latest?.Id != id || latest.OutcomeReported)
					return;
				await records.WriteCurrentAsync(latest with { OutcomeReported = true }, CancellationToken.None)
					.ConfigureAwait(false);
			}, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			logger.Warning(error, "Host upgrade {UpgradeId} could not report its outcome", id);
		}
	}

	internal static string OutcomeNotice(HostUpgradeRecord record, HostUpgradeState? during)
	{
		// Example: version 2.1 build 900, rolled back with CheckFailure "did not serve" and
		// PreviousBuild 850, yields "...Taldenix 2.1 (900) was rolled back. Build 900 did not
		// serve. Build 850 is running."
		if (record.State == HostUpgradeState.RolledBack)
			return $"The host upgrade to Taldenix {record.Version} ({record.Build}) was rolled back. " +
				$"Build {record.Build} {record.CheckFailure}. Build {record.PreviousBuild} is running.";
		// Example: a failure while in WaitingForDrain with error message M yields "...failed
		// during waitingForDrain: M The previous version is running..." because StateName
		// camel-cases the state.
		return $"The host upgrade to Taldenix {record.Version} ({record.Build}) failed" +
			(during is null ? string.Empty : " during " + StateName(during.Value)) + ": " +
			(record.CheckFailure ?? record.Error?.Message) + " The previous version is running. Repair the " +
			"cause, then rebuild and queue the install again.";
	}

	/// <summary>
	/// Undoes an upgrade that never reached WaitingForDrain. The record is deleted only if it is
	/// still this id in Staged, and the lease is disposed whatever fails.
	/// </summary>
	private async Task AbandonAsync(Guid id, bool staged, bool recorded, IDisposable lease)
	{
		try
		{
			if (recorded)
				await MutateAsync(async record =>
				{
					if (record is not null && record.Id == id && record.State == HostUpgradeState.Staged)
						await records.DeleteCurrentAsync(id, CancellationToken.None).ConfigureAwait(false);
				}, CancellationToken.None).ConfigureAwait(false);
			if (staged)
				await platform.DiscardStageAsync(id, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception error)
		{
			logger.Warning(error, "Host upgrade {UpgradeId} could not remove its unaccepted stage", id);
		}
		finally
		{
			lease.Dispose();
		}
	}

	/// <summary>
	/// Releasing only when current matches keeps a failure of an old upgrade from freeing a newer
	/// one's lease.
	/// </summary>
	private void Release(Guid id)
	{
		using var scope = active.EnterScope();
		if (current?.Id != id)
			return;

		current.Lease.Dispose();
		current = null;
	}

	private async Task ConfirmAsync(ConversationOwner owner, SessionSnapshot? session, HostUpgradeStage stage,
		CancellationToken cancellationToken)
	{
		var prompt = new ConfirmPrompt($"Install Taldenix {stage.Version} ({stage.Build})?",
			$"Taldenix installs this build at {platform.InstallLocation} and restarts when current work " +
			"finishes. Sessions and queued messages are kept.")
		{
			Blocking = true,
			ConfirmLabel = "Install and restart",
			DenyLabel = "Not now",
			ProjectId = session?.ProjectId,
			SessionId = owner.Id,
			SessionTitle = session?.Title,
		};
		var reply = await prompts.ShowAsync("agent-ds.host", "Taldenix", prompt, cancellationToken)
			.ConfigureAwait(false);
		// Denial, a reply of another type, or anything but a confirmed ConfirmReply refuses the
		// upgrade as not approved.
		if (reply is not ConfirmReply { Confirmed: true })
			throw Refusal(HostUpgradeErrorKind.UpgradeNotApproved);
	}

	/// <summary>
	/// A compare-and-set on id and expected state. Any mismatch throws StateUnavailable without
	/// writing.
	/// </summary>
	private async Task TransitionAsync(Guid id, HostUpgradeState from,
		Func<HostUpgradeRecord, HostUpgradeRecord> change, CancellationToken cancellationToken)
	{
		await MutateAsync(async current =>
		{
			if (current?.Id != id || current.State != from)
				throw Refusal(HostUpgradeErrorKind.StateUnavailable);
			await records.WriteCurrentAsync(change(current), CancellationToken.None).ConfigureAwait(false);
		}, cancellationToken).ConfigureAwait(false);
	}

	private async Task MutateAsync(Func<HostUpgradeRecord?, Task> change, CancellationToken cancellationToken)
	{
		// The token only bounds the wait for the semaphore. Once entered, the read and the change
		// run to completion.
		await mutation.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var current = await ReadCurrentAsync(CancellationToken.None).ConfigureAwait(false);
			await change(current).ConfigureAwait(false);
		}
		finally
		{
			mutation.Release();
		}
	}

	private async Task<HostUpgradeRecord?> ReadCurrentAsync(CancellationToken cancellationToken)
	{
		try
		{
			// An unreadable record counts as absent. QueueAsync then sees no previous upgrade, and
			// OnHostReadyAsync only checks for an unrecorded swap.
			return await records.ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (InvalidDataException error)
		{
			logger.Warning(error, "The host upgrade record cannot be read and is ignored");
			return null;
		}
	}

	/// <summary>
	/// Looks for the current record first and then the archive, where QueueAsync moves a terminal
	/// record before writing a new one.
	/// </summary>
	private async Task<HostUpgradeRecord?> FindAsync(Guid id, CancellationToken cancellationToken)
	{
		var current = await ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
		if (current is not null && current.Id == id)
			return current;
		try
		{
			return await records.ReadArchivedAsync(id, cancellationToken).ConfigureAwait(false);
		}
		catch (InvalidDataException error)
		{
			logger.Warning(error, "The archived host upgrade record {UpgradeId} cannot be read and is ignored", id);
			return null;
		}
	}

	/// <summary>
	/// Adapts a step with no result to the typed overload by returning a dummy value.
	/// </summary>
	private static async Task Step(Func<Task> step, HostUpgradeErrorKind kind) =>
		await Step(async () =>
		{
			await step().ConfigureAwait(false);

			return true;
		}, kind).ConfigureAwait(false);

	private static async Task<T> Step<T>(Func<Task<T>> step, HostUpgradeErrorKind kind)
	{
		try
		{
			return await step().ConfigureAwait(false);
		}
		catch (Exception error) when (error is not HostUpgradeException and not OperationCanceledException)
		{
			throw new HostUpgradeException(new HostUpgradeError(kind, HostUpgradeError.For(kind).Message + " It failed " +
				ExceptionLogText.Cause(error)));
		}
	}

	/// <summary>
	/// Accepts only fully qualified paths. On Windows "C:\builds\x" passes while "builds\x" is
	/// refused as InvalidRequest.
	/// </summary>
	private static bool IsWellFormed(HostUpgradeRequest request) =>
		!string.IsNullOrWhiteSpace(request.CandidatePath) && Path.IsPathFullyQualified(request.CandidatePath);

	/// <summary>
	/// A new record starts Staged and carries the stage's identity, version, builds and parent
	/// process id. The settings update id is stored both as a flag and as its value.
	/// </summary>
	private static HostUpgradeRecord NewRecord(HostUpgradeStage stage, HostUpgradeRequester requester,
		string? updateId) =>
		new(stage.Id, requester, stage.Version, stage.Build, stage.PreviousBuild, stage.ParentPid, null,
			HostUpgradeState.Staged, updateId != null, false, null, null, updateId, null);

	private static HostUpgradeReceipt Receipt(HostUpgradeRecord record)
	{
		var id = record.Id;
		var state = StateName(record.State);
		// A WaitingForDrain record reports the acknowledgment text. Any other state reports its
		// error message, or "The host upgrade is <state>." when there is none.
		var message = record.State == HostUpgradeState.WaitingForDrain
			? AcknowledgedMessage
			: record.Error?.Message ?? "The host upgrade is " + StateName(record.State) + ".";

		return new HostUpgradeReceipt(id, state, message, record.Version, record.Build);
	}

	/// <summary>
	/// Camel-cases the enum name, so WaitingForDrain becomes "waitingForDrain" in receipts and
	/// notices.
	/// </summary>
	internal static string StateName(HostUpgradeState state) => JsonNamingPolicy.CamelCase.ConvertName(state.ToString());

	private static HostUpgradeException Refusal(HostUpgradeErrorKind kind) => new(HostUpgradeError.For(kind));

	private sealed class Upgrade(Guid id, IDisposable lease)
	{
		public Guid Id { get; } = id;
		public IDisposable Lease { get; } = lease;
		/// <summary>
		/// Continuations run asynchronously, so signalling Ready under the lock in
		/// AcknowledgeReadyAsync does not run the driver inline while the lock is held.
		/// </summary>
		public TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
		/// <summary>
		/// Starts completed, so DisposeAsync has something to await before Task.Run assigns the
		/// real driver.
		/// </summary>
		public Task Driver { get; set; } = Task.CompletedTask;
	}
}
