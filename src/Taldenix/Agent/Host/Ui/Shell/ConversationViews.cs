#pragma warning disable ConfigureAwaitAnalyzer

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Transcript;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// A per-session conversation view: each session keeps its own draft, file, queued,
/// and anchor view, while one tab document holds every view. Selection only addresses a
/// view, so the draft and messages persisted for switching sessions are unchanged.
/// </summary>
public sealed class ConversationViews : ProviderViewState<ConversationViewState>
{
    /// <summary>Creates a fresh conversation view state.</summary>
    public ConversationViews() : base(ConversationViewJson.Default.ConversationViewState)
    {
    }

    /// <summary>Reads a session's view, empty when it has no unsent work.</summary>
    public SessionView For(Guid? sessionId) =>
        sessionId is { } id && State.Sessions.TryGetValue(id, out var view)
            ? view
            : SessionView.Empty;

    /// <summary>Replaces a session's draft text.</summary>
    /// <param name="sessionId">Owning session.</param>
    /// <param name="draft">New draft text.</param>
    public void SetDraft(Guid sessionId, string draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Setting the same text returns early, so no new draft revision is spent.
        if (For(sessionId).Draft == draft)
        {
            return;
        }

        Change(sessionId, view => view with { Draft = draft });
    }

    /// <summary>Adds a staged file when it is not repeated.</summary>
    public void Attach(Guid sessionId, Attachment file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A file matching a staged one by id, or by a non-empty path, is not added again.
        Change(
            sessionId,
            view => view.Attachments.Any(
                chosen => chosen.Id == file.Id ||
                          !string.IsNullOrEmpty(file.Path) && chosen.Path == file.Path)
                ? view
                : view with { Attachments = view.Attachments.Add(file) });
    }

    /// <summary>Removes one file from the staged set.</summary>
    public void Remove(Guid sessionId, Guid attachmentId) =>
        Change(
            sessionId,
            view => view with { Attachments = view.Attachments.RemoveAll(chosen => chosen.Id == attachmentId) });

    /// <summary>
    /// Records that a send was refused, keeping the draft and files and naming
    /// the cause.
    /// </summary>
    public void Refused(Guid sessionId, string why) => Change(sessionId, view => view with { AttachError = why });

    /// <summary>Records an exact-command's help/list response without sending it to a model.</summary>
    public void Said(Guid sessionId, string help) => Change(sessionId, view => view with { CommandHelp = help });

    /// <summary>Records the transcript scroll anchor, the scroller's listener.</summary>
    public void Scrolled(Guid sessionId, TranscriptAnchor anchor)
    {
        // An unchanged anchor returns early so scrolling does not rewrite the state.
        if (For(sessionId).Anchor == anchor)
        {
            return;
        }

        Change(sessionId, view => view with { Anchor = anchor });
    }

    /// <summary>Moves the keyboard selection, which belongs to no session.</summary>
    public void Focused(ConversationFocus focus)
    {
        if (State.Focus == focus)
        {
            return;
        }

        // Focus is stored on the whole state, not on a session, so it survives switching sessions.
        Update(state => state with { Focus = focus });
    }

    /// <summary>Sends the session's staged files, which arrive late, like image bytes.</summary>
    /// <param name="commands">Session commands receiving the send.</param>
    /// <param name="sessionId">Session receiving the files.</param>
    /// <param name="attachmentsFolder">Session folder for bundled files.</param>
    /// <param name="cancellationToken">Cancels folder preparation before send.</param>
    public async Task<Guid> SendAsync(
        ISessionCommands commands, Guid sessionId, Task<string> attachmentsFolder,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(attachmentsFolder);
        // Apply the bundled-path cues before sending to whichever provider
        // runs: each file was placed into the session's private attachments
        // folder when it was picked, so the model sees one note per file and
        // can open it with its own file tools instead of undecoded bytes.
        // Take the staged files and queued sends from the session's view so this
        // session's sends never cross an attachment with another session's.
        SessionView sending = For(sessionId);
        string draft = sending.Draft;
        ImmutableList<Attachment> taken = sending.Attachments;
        ImmutableList<LlmAttachment> prepared = sending.PreparedAttachments;
        // One chip reads as its file name and a paste as "attachment", instead
        // of a jammed wall of names stuffed into one line.
        IReadOnlyList<string> names = taken.Select(file => file.Name).
            Concat(prepared.Select(file => file.FileName ?? "attachment")).ToArray();
        // With no draft text the shown message lists the file names instead, for example
        // "Attached: a.png, attachment".
        string content = draft.Length > 0 ? draft : "Attached: " + string.Join(", ", names);
        var submitted = new SubmittedMessage(Guid.NewGuid(), content);
        // Clear the staged draft up front. The send command owns persisting and delivering,
        // while the UI restores the text/files if folder materialization or sidecar staging
        // throws before the session sees them.
        Change(
            sessionId,
            view => view with
            {
                Attachments = view.Attachments.RemoveAll(
                    file => taken.Any(sent => sent.Id == file.Id)),
                // Keep what arrived meanwhile: a reply can set new preparations while
                // this one is being staged.
                PreparedAttachments = ReferenceEquals(view.PreparedAttachments, prepared)
                    ? ImmutableList<LlmAttachment>.Empty
                    : view.PreparedAttachments,
                // The sent draft's plugin attribution must not stick with the
                // draft typed next.
                Provenance = view.Provenance == sending.Provenance ? null : view.Provenance,
                Draft = view.Draft == draft ? string.Empty : view.Draft,
                Submitted = view.Submitted.Add(submitted),
                AttachError = null
            });
        try
        {
            string folder = await attachmentsFolder.ConfigureAwait(false);
            // An empty or blank folder is rejected before it is used to build snapshot paths.
            ArgumentException.ThrowIfNullOrWhiteSpace(folder, nameof(attachmentsFolder));
            string text = SourceFilesNote.Append(
                draft,
                [.. taken.Select(
                    file =>
                    {
                        var filePath = file.Path;
                        // A file with its own path is referred to there; otherwise its snapshot in
                        // the session's attachments folder is used.
                        return (file.Name, !string.IsNullOrEmpty(filePath) ? filePath :
                            UserAttachmentSnapshots.PathFor(folder, file.Id, file.Name));
                    })]);
            // The file choice already adapted the text to each provider. Remote providers receive
            // the host's normalized image; the host worker snapshots nearby-file bytes locally.
            var sources = taken.Select(
                file =>
                {
                    var filePath = file.Path;
                    return filePath is { Length: > 0 }
                        ? new UserAttachmentSource(filePath, null)
                        : new UserAttachmentSource(null,
                            UserAttachmentSnapshots.PathFor(folder, file.Id, file.Name));
                }).ToArray();
            var prompt = new PromptInput(
                text,
                taken.Select(
                    file => new LlmAttachment
                    {
                        Kind = file.Kind == AttachmentKind.Image ? LlmBinaryKind.Image : LlmBinaryKind.Document,
                        FileName = file.Name,
                        Data = file.Data
                    }).ToArray());

            // Files taken from the composer come first, then prepared attachments, keeping the
            // order shown in the names list.
            LlmAttachment[] combinedAttachments =
                [.. prompt.Attachments, .. prepared];
            prompt = new PromptInput(prompt.Text, combinedAttachments) { Provenance = sending.Provenance };

            return await commands.SendPromptAsync(
                sessionId,
                prompt,
                sources,
                (owner, inputId, revision) => Change(
                    owner,
                    view => view with
                    {
                        Submitted = [.. view.Submitted.Select(
                            message => message.Id == submitted.Id ? message with { InputId = inputId, QueueRevision = revision } : message)]
                    }),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On any failure the pending message is withdrawn and the taken draft and files are
            // put back ahead of anything added meanwhile; for example, sent "a" and new typing "b"
            // restore as "a\nb".
            Change(
                sessionId,
                view => view with
                {
                    Submitted = view.Submitted.RemoveAll(message => message.Id == submitted.Id),
                    Draft = string.Join(
                        '\n',
                        new[] { draft, view.Draft }.Where(part => part.Length > 0)),
                    Attachments = taken.AddRange(
                        view.Attachments.Where(file => !taken.Any(sent => sent.Id == file.Id))),
                    PreparedAttachments = prepared.AddRange(view.PreparedAttachments),
                    Provenance = view.Provenance ?? sending.Provenance
        });
            // The exception is rethrown after restoring, so the caller still sees the failure.
            throw;
        }
    }

    /// <summary>Removes shown sends that already reached the transcript or left the queue.</summary>
    /// <param name="source">Current sessions view.</param>
    public void Reconcile(ISessionsView source)
    {
        if (!source.IsAvailable)
        {
            return;
        }

        var navigation = source.Navigation;
        foreach (var entry in State.Sessions.Where(entry => !entry.Value.Submitted.IsEmpty))
        {
            var session = navigation.Row(entry.Key)?.Snapshot;
            var conversation = source.Conversation(entry.Key);
            // A send for the shown session outruns the navigation's queue read, so only
            // sessions that are not selected fall back to their navigation row's queue.
            var queue = conversation?.Session.Queue ??
                        (navigation.SelectedSessionId != entry.Key ? session?.Queue : null);
            var turns = conversation?.Messages ?? Array.Empty<ChatMessage>();
            Change(
                entry.Key,
                view => view with
                {
                    Submitted = session is null
                        ? ImmutableList<SubmittedMessage>.Empty
                        : view.Submitted.RemoveAll(
                            message => message.InputId is { } inputId &&
                                       (turns.Any(turn => turn.InputId == inputId) ||
                                        queue is not null && queue.Revision >= message.QueueRevision &&
                                        queue.Items.All(item => item.PromptId != inputId)))
                });
        }
    }

    /// <summary>Replaces each pending send with the persisted prompt or clears it.</summary>
    public ConversationSnapshot Present(ConversationSnapshot source)
    {
        Change(
            source.Id,
            view =>
            {
                if (view.Submitted.IsEmpty)
                {
                    return view;
                }
                var pending = view.Submitted;
                foreach (var message in view.Submitted)
                {
                    if (message.InputId is not { } inputId)
                    {
                        continue;
                    }

                    // A send whose prompt already appears in the messages is dropped, since the
                    // transcript now shows it.
                    if (source.Messages.Any(turn => turn.InputId == inputId))
                    {
                        pending = pending.Remove(message);
                    }
                    else
                    {
                        var waiting = source.WaitingPrompts.FirstOrDefault(item => item.PromptId == inputId);
                        // A prompt still waiting takes the waiting text, so edits made in the
                        // queue show in place of the sent text.
                        var edited = message with { Text = waiting?.Text ?? message.Text };
                        if (edited != message)
                        {
                            pending = pending.Replace(message, edited);
                        }
                    }
                }

                return view with { Submitted = pending };
            });
        // Sends still waiting in the queue are left out, presumably shown there; the rest are
        // appended as user messages after the persisted ones.
        var unseen = For(source.Id).Submitted
            .Where(message => message.InputId is not { } id || source.WaitingPrompts.All(waiting => waiting.PromptId != id))
            .Select(message => new ChatMessage("user", message.Text) { InputId = message.InputId }).ToArray();
        if (unseen.Length == 0)
        {
            return source;
        }

        // A copy takes the added messages, so the caller's snapshot keeps its own.
        return source with { Messages = [.. source.Messages, .. unseen] };
    }

    /// <summary>Prepares a single-session draft atomically against the observed revision.</summary>
    public DraftPreparationResult PrepareDraft(
        Guid sessionId,
        PreparedPrompt prompt,
        long expectedRevision)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Update assigns the result inside its callback; this starting value is what the caller
        // gets only if that callback never runs.
        var result = new DraftPreparationResult(DraftPreparationStatus.Unavailable, 0, false);
        Update(state =>
        {
            var current = state.Sessions.GetValueOrDefault(sessionId) ?? SessionView.Empty;
            // A revision mismatch means the draft was edited after the caller observed it; the
            // result reports the current revision and whether the draft is now empty (revision 0),
            // and the state is returned untouched.
            if (current.DraftRevision != expectedRevision)
            {
                result = new DraftPreparationResult(
                    DraftPreparationStatus.Conflict,
                    current.DraftRevision,
                    current.DraftRevision == 0);
                return state;
            }

            var next = Apply(state, sessionId, current with
            {
                Draft = prompt.Text,
                Attachments = [],
                PreparedAttachments = [.. prompt.Attachments],
                Provenance = prompt.Provenance,
                AttachError = null
            });
            result = new DraftPreparationResult(
                DraftPreparationStatus.Applied,
                next.Sessions.GetValueOrDefault(sessionId)?.DraftRevision ?? 0,
                false);
            return next;
        });
        return result;
    }

    /// <summary>Clears only the revision whose saved draft reached its final destination.</summary>
    public void ClearDraft(Guid sessionId, long revision) =>
        Change(sessionId, view => view.DraftRevision == revision
            ? view with
            {
                Draft = string.Empty,
                Attachments = [],
                PreparedAttachments = []
            }
            : view);

    /// <summary>Removes one staged prepared attachment.</summary>
    public void RemovePrepared(Guid sessionId, int index) => Change(
        sessionId,
        view => index >= 0 && index < view.PreparedAttachments.Count
            ? view with { PreparedAttachments = view.PreparedAttachments.RemoveAt(index) }
            : view);

    private void Change(Guid sessionId, Func<SessionView, SessionView> change)
    {
        // Every per-session edit goes through Apply, so draft revisions and the removal of empty
        // views stay consistent however the view was changed.
        Update(state => Apply(state, sessionId, change(state.Sessions.GetValueOrDefault(sessionId) ?? SessionView.Empty)));
    }

    private static ConversationViewState Apply(
        ConversationViewState state, Guid sessionId, SessionView changed)
    {
        var current = state.Sessions.GetValueOrDefault(sessionId) ?? SessionView.Empty;
        long nextRevision = state.NextDraftRevision;
        // A draft counts as changed when its text differs or either file list is a new instance;
        // lists are immutable, so an unchanged list keeps its reference and an edit always yields
        // a new one.
        bool draftChanged = current.Draft != changed.Draft
            || !ReferenceEquals(current.Attachments, changed.Attachments)
            || !ReferenceEquals(current.PreparedAttachments, changed.PreparedAttachments);
        // A view with no text and no files drops its revision to 0 and its provenance, so an
        // emptied draft never carries a stale identity or plugin attribution into the next one.
        if (changed.Draft.Length == 0
            && changed.Attachments.IsEmpty
            && changed.PreparedAttachments.IsEmpty)
        {
            changed = changed with { DraftRevision = 0, Provenance = null };
        }
        else if (draftChanged)
        {
            // Revisions come from one counter shared by all sessions, so two sessions never hold
            // the same revision; for example, NextDraftRevision 4 gives this edit 5 and stores 5
            // as the next base.
            changed = changed with { DraftRevision = ++nextRevision };
        }

        // A view that carries nothing is removed from the dictionary instead of stored empty, so
        // Sessions holds only sessions with unsent work.
        return state with
        {
            NextDraftRevision = nextRevision,
            Sessions = changed.IsEmpty()
                ? state.Sessions.Remove(sessionId)
                : state.Sessions.SetItem(sessionId, changed)
        };
    }
}
