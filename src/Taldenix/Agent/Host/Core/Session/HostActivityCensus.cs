using System.Collections.Frozen;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// What the host is running at one moment. `Unknown` means the census itself could not
/// finish — the caller must say it cannot tell rather than act as though nothing is running.
/// </summary>
public sealed record ActivityCensusResult(
  bool Known, IReadOnlySet<Guid> BusySessionIds, IReadOnlySet<Guid> ActiveWorkerIds)
{
  /// <summary>
  /// A single shared instance with empty frozen sets; callers must check Known, since the counts of
  /// zero do not mean idle.
  /// </summary>
  public static ActivityCensusResult Unknown { get; } = new(
    Known: false, BusySessionIds: FrozenSet<Guid>.Empty, ActiveWorkerIds: FrozenSet<Guid>.Empty);

  public int BusySessionCount => BusySessionIds.Count;

  public int ActiveWorkerCount => ActiveWorkerIds.Count;
}

/// <summary>
/// Reads both activity sources through `ICoreSessions` — the sessions and the background
/// workers — and bounds that read in time, so a caller never waits on it longer than the
/// timeout.
/// </summary>
public sealed class HostActivityCensus
{
  /// <summary>
  /// How long a census may take before its result is unknown.
  /// </summary>
  public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

  private static readonly FrozenSet<SessionStatus> ActiveStates =
    new[] { SessionStatus.Running, SessionStatus.WaitingForNotification }.ToFrozenSet();

  private readonly ICoreSessions sessions;
  private readonly TimeSpan timeout;

  public HostActivityCensus(ICoreSessions sessions) : this(sessions, Timeout) { }

  internal HostActivityCensus(ICoreSessions sessions, TimeSpan timeout)
  {
    this.sessions = sessions;
    this.timeout = timeout;
  }

  public async Task<ActivityCensusResult> PollAsync(
    CancellationToken cancellationToken = default)
  {
    cancellationToken.ThrowIfCancellationRequested();
    using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    // The linked token also cancels the abandoned read once the bound runs out, instead of letting
    // it run on.
    limit.CancelAfter(timeout);

    // The read runs on its own, so one that does not finish in time is abandoned; Observe
    // keeps a later fault from surfacing as an unobserved task exception.
    var read = Task.Run(() => ReadAsync(limit.Token), CancellationToken.None);
    try
    {
      // WaitAsync bounds the wait even if the read ignores its token; a timeout surfaces as
      // TimeoutException.
      return await read.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      Observe(read);
      throw;
    }
    catch (TimeoutException)
    {
      Observe(read);
      Serilog.Log.Information(
        "Activity census did not finish within {Timeout}; running work is unknown",
        timeout);
      return ActivityCensusResult.Unknown;
    }
    catch (OperationCanceledException)
    {
      // The linked token is our own bound; reaching here without the caller's token
      // cancelled is the bound running out, which callers treat as unknown.
      Serilog.Log.Information(
        "Activity census did not finish within {Timeout}; running work is unknown",
        timeout);
      return ActivityCensusResult.Unknown;
    }
    catch (Exception error)
    {
      // A broken activity source must not read as "nothing running".
      Serilog.Log.Warning(error, "Activity census failed; running work is unknown");
      return ActivityCensusResult.Unknown;
    }
  }

  private async Task<ActivityCensusResult> ReadAsync(CancellationToken cancellationToken)
  {
    // Both sources are asked at once; the query names every status, so no worker is left out.
    var listingSessions = this.sessions.ListAllSessionsAsync(cancellationToken);
    // Every status is listed so the busy-flag test below also sees workers whose status is not one
    // of the active states.
    var anyWorker = new BackgroundWorkerQuery(Statuses: Enum.GetValues<SessionStatus>().ToHashSet());
    var listingWorkers = this.sessions.ListBackgroundWorkersAsync(anyWorker, null, cancellationToken);
    // Both queries were started before either is awaited, so they run together and the read takes
    // about as long as the slower one; both are awaited, so a failure of one leaves the other observed.
    await Task.WhenAll(listingSessions, listingWorkers).ConfigureAwait(false);
    var allSessions = await listingSessions.ConfigureAwait(false);
    var allWorkers = await listingWorkers.ConfigureAwait(false);
    var busySessions = allSessions
      .Where(session => session.IsBusy)
      .Select(session => session.Id)
      .ToFrozenSet();

    // Worker status alone may miss work in progress, so the runtime's own busy flag counts
    // as activity too.
    var activeWorkers = allWorkers
      .Where(worker => ActiveStates.Contains(worker.Status)
        || worker.Runtime is { Busy: true })
      .Select(worker => worker.Id)
      .ToFrozenSet();
    return new ActivityCensusResult(
      Known: true, BusySessionIds: busySessions, ActiveWorkerIds: activeWorkers);
  }

  /// <summary>
  /// Retrieves a faulted read's exception so an engine fault stays an expected census
  /// failure instead of an unobserved task exception after the wait gave up.
  /// </summary>
  private static void Observe(Task read) => read.ContinueWith(
    static task => task.Exception,
    CancellationToken.None,
    TaskContinuationOptions.NotOnRanToCompletion |
      TaskContinuationOptions.NotOnCanceled |
      TaskContinuationOptions.ExecuteSynchronously,
    TaskScheduler.Default);
}
