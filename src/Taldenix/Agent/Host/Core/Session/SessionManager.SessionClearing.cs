/*
 * Clears a session's conversation in two phases, each a local function that records its progress
 * in `stage`. `AdmitAsync` checks under the roster gate that the session exists, is unarchived, is
 * not already being cleared, has no participant refusal and that the published catalog revision
 * matches the reported one. It then marks an Executing clear window, fences the prompt queue,
 * closes or retires the runtime and deletes background workers. `DiscardAsync` rechecks the
 * session, drops pending queue entries, flushes, clears history and resets the lifecycle status.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Workspaces;
using Taldenix.Inference.Common;
using Serilog;
using ToolContent = Taldenix.Agent.Sdk.ToolContent;
using ContentItem = Taldenix.Agent.Sdk.ContentItem;
using TokenUsage = Taldenix.Inference.Common.TokenUsage;
using ToolCall = Taldenix.Agent.Sdk.ToolCall;
using ToolResult = Taldenix.Agent.Sdk.ToolResult;
namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions, IAsyncDisposable, IChangeNotifier, Taldenix.Agent.Sdk.ISessionManager, IToolReturnSource
{
  private async Task ClearSessionCoreAsync(
      Guid sessionId,
      ConversationCommandSource? project,
      IReadOnlyList<ProvisioningScope>? settingsChanges,
      CancellationToken cancellationToken)
  {
    List<Action> notifications = new();
    Guid clearId;
    ConversationOwner owner;
    ImmutableArray<SessionClears.Entry> participants;
    RuntimeRetirement? retiring;
    ViewClaim? claim;
    string? stage;
    bool admitted;
    bool unresolved;
    bool wasOpen;
    // Returns null when the clear may go ahead, otherwise the refusal text.
    async Task<string?> AdmitAsync(List<Action> notifications)
    {
      // Awaited before entering the gate, because the lock scope cannot be held across an await.
      IReadOnlyList<string> navigationProblems =
          await ReadClearParticipantsAsync(cancellationToken).ConfigureAwait(false);
      using (System.Threading.Lock.Scope held = roster.Gate.EnterScope())
      {
        if (!roster.Sessions.TryGetValue(sessionId, out StoredSession? current) ||
            current.Archived)
        {
          return MemberUnavailable;
        }
        // Only an Executing window refuses the clear; a window in another state still passes its
        // pending retirement on.
        clearing.TryGetValue(sessionId, out ClearWindow? existing);
        if (existing is not null && existing.State == ClearWindowState.Executing)
        {
          return AlreadyClearing;
        }
        participants = Clears.Snapshot();
        string? participantRefusal =
            ParticipantRefusal(navigationProblems, participants);
        if (participantRefusal is not null)
        {
          return participantRefusal;
        }
        // Both the flag and the revision must match. For example, a published (7, true) with
        // reportedCatalogRevision 6 refuses with InventoryIncomplete.
        if (catalogSource?.PublishedCatalog is not (long revision, true) ||
            revision != reportedCatalogRevision)
        {
          return InventoryIncomplete;
        }
        retiring = existing?.Retiring;
        // Set while the gate is still held, so a concurrent clear finds Executing and returns
        // AlreadyClearing.
        clearing[sessionId] = new ClearWindow(
            clearId, ClearWindowState.Executing, retiring);
        admitted = true;
      }
      NativeSession? open;
      try
      {
        open = await FencePromptQueueAsync(
            sessionId, notifications).ConfigureAwait(false);
      }
      catch when (retiring is not null)
      {
        unresolved = true;
        throw;
      }
      // True when a runtime was open or an earlier retirement is still pending.
      wasOpen = open is not null || retiring is not null;
      try
      {
        if (open is not null)
        {
          (claim, retiring) = await CloseForClearAsync(open).ConfigureAwait(false);
        }
        else if (retiring is not null)
        {
          await ResumeRetirementAsync(retiring).ConfigureAwait(false);
        }
        Task? drain = retiring?.Drain;
        if (drain is not null)
        {
          await drain.ConfigureAwait(false);
        }
      }
      catch (RuntimeRetirementPendingException pending)
      {
        // The pending retirement is written back into the window, so a later clear picks it up as
        // `existing.Retiring` and resumes it.
        unresolved = true;
        retiring = pending.Retirement;
        using (System.Threading.Lock.Scope held = roster.Gate.EnterScope())
        {
          clearing[sessionId] = new ClearWindow(
              clearId, ClearWindowState.Executing, retiring);
        }
        throw;
      }
      // Once the drain has finished, the window stops carrying a retirement.
      retiring = null;
      using (System.Threading.Lock.Scope held = roster.Gate.EnterScope())
      {
        clearing[sessionId] = new ClearWindow(
            clearId, ClearWindowState.Executing, null);
      }
      await FenceScheduledWorkersAsync(notifications, sessionId).ConfigureAwait(false);
      // Background workers beneath this session are removed along with it,
      // not merely stopped.
      foreach (StoredSession descendant in
          await UnarchivedWorkersOfAsync(sessionId, cancellationToken).ConfigureAwait(false))
      {
        // Names the worker being removed as the current step.
        stage = $"removing the background worker \"{descendant.Title}\"";
        await DeleteBackgroundWorkerCoreAsync(
            descendant.Worker!.OwnerPluginId, descendant.Id, null, notifications,
            cancellationToken).ConfigureAwait(false);
      }
      return null;
    }
    async Task DiscardAsync(List<Action> notifications)
    {
      // The session may have been archived or deleted while the admit phase was awaiting.
      stage = RecheckStage;
      using (System.Threading.Lock.Scope held = roster.Gate.EnterScope())
      {
        if (!roster.Sessions.TryGetValue(sessionId, out StoredSession? current) ||
            current.Archived)
        {
          throw new KeyNotFoundException("The session was archived or deleted during the clear.");
        }
      }
      stage = DiscardStage;
      ObserveQueue(sessionId, await store.ClearPendingAsync(
          owner, SessionPayloads.Omission(codec), cancellationToken).ConfigureAwait(false));
      stage = SaveStage;
      await FlushAsync().ConfigureAwait(false);
      stage = ClearStage;
      StoredSession state =
          await historyClearing.ClearSessionHistoryAsync(
              owner, project is null ? null : ProjectClearNotice,
              cancellationToken).ConfigureAwait(false);
      // The cleared state is remembered with retain set to false.
      RememberSession(state, retain: false);
      stage = StatusStage;
      // Optimistic retry: each pass rereads the lifecycle, and a concurrency conflict loops back
      // to reread it.
      while (true)
      {
        StoredSessionLifecycle current =
            await RequireSessionLifecycleAsync(owner, cancellationToken)
                .ConfigureAwait(false);
        // A project-driven clear leaves alone an Active session whose stop owner differs from the
        // project's owner, and exits without saving.
        if (project is not null
            && current.Status == SessionStatus.Active
            && current.ProjectStopOwnerId != project.Owner.Id)
        {
          break;
        }
        try
        {
          await SaveSessionLifecycleAsync(
              current with
              {
                Status = SessionStatus.Initialized,
                ProjectStopOwnerId = null,
              },
              cancellationToken).ConfigureAwait(false);
          break;
        }
        catch (SessionStoreConcurrencyException)
        {
          continue;
        }
      }
    }
  }
}
