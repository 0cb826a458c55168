/*
 * Holds the queue of prompts waiting for a user reply and notifies subscribers whenever it
 * changes. There are two kinds of entry. Entries raised through ShowAsync are awaited on their own
 * completion source. Owned entries registered by SetOwned route answer and dismiss to delegates,
 * and they stay queued until WithdrawOwned. AnswerAsync and DismissAsync find an entry by id under
 * the lock, then act outside it, and each list change ends with Publish.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Prompts;

public sealed class PendingPrompts : IChangeNotifier {
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

    private readonly object gate = new();
    /// <summary>
    /// Guarded by gate. An entry with a non-null Answer is owned; otherwise ShowAsync is awaiting
    /// it.
    /// </summary>
    private readonly List<Entry> entries = [];
    private TimeProvider time;
    private readonly ChangeFeed<ImmutableArray<QueuedPrompt>> changes = new("Prompts.Changed", nameof(PendingPrompts), Serilog.Log.Logger);

    public PendingPrompts(TimeProvider time) { this.time = time; }
    public Task<ImmutableArray<QueuedPrompt>> ListAsync(CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate) return Task.FromResult(Snapshot());
    }
    public async ValueTask<IPluginRegistration> SubscribeAsync(Func<ImmutableArray<QueuedPrompt>, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) =>
        await changes.SubscribeAsync(callback, cancellationToken).ConfigureAwait(false);
    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(callback);
        return await changes.SubscribeAsync((_, token) => callback(token), cancellationToken).ConfigureAwait(false);
    }
    public async Task AnswerAsync(Guid promptId, PromptReply reply, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(reply); cancellationToken.ThrowIfCancellationRequested();
        Entry entry;
        lock (gate) {
            // SingleOrDefault throws if two entries share this id. Validation runs before removal,
            // so a mismatched reply leaves the prompt queued.
            entry = entries.SingleOrDefault(item => item.Id == promptId) ?? throw new KeyNotFoundException($"Prompt {promptId} is not in the queue.");
            Validate(entry.Prompt, reply);
            if (entry.Answer is null) entries.Remove(entry);
        }
        // The delegate or completion runs outside the lock. An owned entry stays queued here until
        // WithdrawOwned removes it.
        if (entry.Answer is { } answer) await answer(reply, cancellationToken).ConfigureAwait(false);
        else { entry.Completion.TrySetResult(reply); Publish(); }
    }

    public async Task<bool> DismissAsync(Guid promptId, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        // Only local entries are removed here. Completing with null makes ShowAsync return no
        // reply.
        Entry? entry; lock (gate) { entry = entries.SingleOrDefault(item => item.Id == promptId); if (entry is not null && entry.Dismiss is null) entries.Remove(entry); }
        if (entry is null) return false;
        if (entry.Dismiss is { } dismiss) await dismiss(cancellationToken).ConfigureAwait(false);
        else { entry.Completion.TrySetResult(null); Publish(); }
        return true;
    }
    public void SetOwned(QueuedPrompt prompt, Func<PromptReply, CancellationToken, Task> answer, Func<CancellationToken, Task> dismiss) {
        lock (gate) {
            var existing = entries.SingleOrDefault(item => item.Id == prompt.Id);
            // A local entry with the same id cannot be taken over. An equal prompt returns without
            // publishing, and a different one is swapped in place, keeping the id and creation
            // time.
            if (existing is not null) { if (existing.Answer is null) throw new InvalidOperationException("Prompt identity belongs to another caller."); if (existing.Prompt == prompt.Prompt) return; existing.Prompt = prompt.Prompt; }
            else entries.Add(new Entry(prompt.Id, prompt.FeatureId, prompt.FeatureName, prompt.Prompt, prompt.Created) { Answer = answer, Dismiss = dismiss });
        }
        Publish();
    }
    /// <summary>
    /// Matches only owned entries, so it never removes a ShowAsync waiter.
    /// </summary>
    public void WithdrawOwned(Guid id) { lock (gate) { var entry = entries.SingleOrDefault(item => item.Id == id && item.Answer is not null); if (entry is null) return; entries.Remove(entry); } Publish(); }
    internal async Task<PromptReply?> ShowAsync(string featureId, string featureName, Prompt prompt, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        var entry = new Entry(Guid.NewGuid(), featureId, featureName, prompt, time.GetUtcNow());
        lock (gate) entries.Add(entry);
        Publish();
        using var lifetime = new CancellationTokenSource();
        // Blocking prompts never expire. Others complete with null after their timeout, which is
        // five minutes when none is given.
        var expiry = prompt.Blocking ? Task.CompletedTask : ExpireAsync(entry, prompt.Timeout ?? DefaultTimeout, lifetime.Token);
        // Caller cancellation removes the entry and cancels its completion, so the await below
        // throws.
        using var registration = cancellationToken.Register(() => Withdraw(entry, cancellationToken));
        Exception? failed = null;
        PromptReply? reply = null;
        // The failure is held so the expiry timer can be stopped and awaited before the failure is
        // rethrown with its original stack.
        try { reply = await entry.Completion.Task.ConfigureAwait(false); }
        catch (Exception exception) { failed = exception; }
        await lifetime.CancelAsync().ConfigureAwait(false);
        await expiry.ConfigureAwait(false);
        if (failed is not null) ExceptionDispatchInfo.Capture(failed).Throw();
        return reply;
    }
    private async Task ExpireAsync(Entry entry, TimeSpan timeout, CancellationToken cancellationToken) {
        // Delay runs on the injected TimeProvider, so a fake clock can drive expiry. Cancellation
        // from ShowAsync ends the method quietly.
        try { await Task.Delay(timeout, time, cancellationToken).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        // If the entry was already answered, dismissed or withdrawn, Remove fails and nothing is
        // completed.
        lock (gate) { if (!entries.Remove(entry)) return; }
        entry.Completion.TrySetResult(null);
        Publish();
    }
    private void Withdraw(Entry entry, CancellationToken cancellationToken) {
        bool removed; lock (gate) removed = entries.Remove(entry);
        entry.Completion.TrySetCanceled(cancellationToken);
        if (removed) Publish();
    }
    /// <summary>
    /// The snapshot is taken under the lock and sent outside it without awaiting the send.
    /// </summary>
    private void Publish() { ImmutableArray<QueuedPrompt> snapshot; lock (gate) snapshot = Snapshot(); changes.SendAsync(snapshot); }
    private ImmutableArray<QueuedPrompt> Snapshot() => [.. entries.Select(entry => new QueuedPrompt(entry.Id, entry.FeatureId, entry.FeatureName, entry.Prompt, entry.Created))];
    private sealed class Entry(Guid id, string featureId, string featureName, Prompt prompt, DateTimeOffset created) {
        public Guid Id { get; } = id;
        public string FeatureId { get; } = featureId;
        public string FeatureName { get; } = featureName;
        public Prompt Prompt { get; set; } = prompt;
        public DateTimeOffset Created { get; } = created;
        /// <summary>
        /// Continuations run asynchronously, so TrySetResult does not resume the ShowAsync waiter
        /// inline on the answering thread.
        /// </summary>
        public TaskCompletionSource<PromptReply?> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Func<PromptReply, CancellationToken, Task>? Answer { get; init; }
        internal Func<CancellationToken, Task>? Dismiss { get; init; }
    }

    private static void Validate(Prompt prompt, PromptReply reply) {
        // A form prompt needs a form reply. Every other kind needs its matching reply type, and
        // unknown prompt kinds are rejected.
        if (prompt is FormPrompt form && reply is FormReply response) { Submission(form, response); return; }
        // A URL reply of Copy is accepted only when the prompt has a launch URI and offers Open.
        // Any other action must be listed in the prompt's actions.
        var answered = prompt switch {
            ConfirmPrompt => reply is ConfirmReply,
            SecretPrompt => reply is SecretReply,
            ConsentPrompt => reply is ConsentReply,
            PasswordPrompt => reply is PasswordReply,
            UrlActionPrompt url => reply is UrlActionReply ur && (ur.Action == UrlPromptAction.Copy
                ? url.LaunchUri is not null && url.Actions.Contains(UrlPromptAction.Open) : url.Actions.Contains(ur.Action)),
            AskPrompt ask => reply is AskReply ra && Answers(ask, ra),
            _ => false,
        };
        if (!answered)
            throw new ArgumentException("The reply does not answer this prompt.", nameof(reply));
    }
    private static void Submission(FormPrompt form, FormReply reply) {
        // This reads as (Outcome == Accepted) != (Values is not null). So an Accepted reply with
        // null values throws, a non-accepted reply carrying values throws, and an undefined enum
        // value throws too.
        if (!Enum.IsDefined(reply.Outcome) || reply.Outcome == FormOutcome.Accepted != (reply.Values is not null))
            throw new ArgumentException("An accepted form carries its values, and only an accepted form does.", nameof(reply));
        if (reply.Values is { } values && FormValidation.Errors(form, values) is { Count: > 0 } errors)
            throw new ArgumentException(string.Join(" ", errors.Select(error => error.Key + ": " + error.Value)), nameof(reply));
    }
    /// <summary>
    /// Questions and answers pair by position, so the counts must match. For example, two questions
    /// with one answer fail before any pair is checked.
    /// </summary>
    private static bool Answers(AskPrompt ask, AskReply reply) => reply.Answers.Count == ask.Questions.Count
        && ask.Questions.Zip(reply.Answers).All(pair => PromptAnswerValidation.Matches(pair.First, pair.Second));
}
