/*
 * Adapts a feature's IPrompts calls onto the host's shared prompt queue and turns the queue's
 * replies into typed results. Every prompt goes through ShowAsync, which links the caller's token
 * with the feature's lifetime. When the reply is missing or of the wrong type, each method falls
 * back to its own Completed or Cancelled result. Secret entry writes the UTF-8 bytes to the
 * feature's secure store before reporting success. Consent methods build a ConsentKey, from the
 * feature id or, for project subjects, from the project's working directory, and read or write it
 * through the consent records.
 */
using System.Text;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One feature's prompts: each goes into the shared queue under the feature's id and name, ends
/// with the feature's lifetime, and is answered by the user's reply. A dismissed or expired prompt
/// answers Completed with nothing chosen. Secrets entered go to the feature's secure store, and
/// consent is decided and recorded per project source in the consent records.
/// </summary>
internal sealed class FeaturePrompts(
    PendingPrompts prompts,
    string featureId,
    string featureName,
    IPluginSecureStore secrets,
    ConsentRecords consent,
    Func<Guid, CancellationToken, Task<string?>> workingDirectory,
    CancellationToken lifetime) : IPrompts
{
    /// <summary>
    /// The lease is returned at once without waiting. It receives both the feature lifetime and the
    /// caller's token.
    /// </summary>
    public Task<IUrlActionPromptLease> ShowUrlActionAsync(UrlActionPrompt prompt, CancellationToken cancellationToken = default)
        => Task.FromResult<IUrlActionPromptLease>(
            new UrlActionPromptLease(prompts, featureId, featureName, prompt, lifetime, cancellationToken));

    /// <summary>
    /// Any reply other than ConfirmReply, including null, yields Completed with no confirmation
    /// value.
    /// </summary>
    public async Task<ConfirmResult> ConfirmAsync(ConfirmPrompt prompt, CancellationToken cancellationToken = default)
        => await ShowAsync(prompt, cancellationToken).ConfigureAwait(false) is ConfirmReply reply
            ? new ConfirmResult(PromptStatus.Answered, reply.Confirmed)
            : new ConfirmResult(PromptStatus.Completed);

    public async Task<AskResult> AskAsync(AskPrompt prompt, CancellationToken cancellationToken = default)
        => await ShowAsync(prompt, cancellationToken).ConfigureAwait(false) is AskReply reply
            ? new AskResult(PromptStatus.Answered, reply.Answers)
            : new AskResult(PromptStatus.Completed, []);

    public async Task<FormResult> AskFormAsync(FormPrompt prompt, CancellationToken cancellationToken = default)
    {
        // The form is checked before it reaches the queue. A missing or unexpected reply is
        // reported as Cancelled rather than Completed.
        FormValidation.Check(prompt);
        return await ShowAsync(prompt, cancellationToken).ConfigureAwait(false) is FormReply reply
            ? new FormResult(reply.Outcome, reply.Values)
            : new FormResult(FormOutcome.Cancelled);
    }

    public async Task<SecretResult> EnterSecretAsync(SecretPrompt prompt, CancellationToken cancellationToken = default)
    {
        // A SecretReply without a value is treated like no reply, so nothing is saved.
        if (await ShowAsync(prompt, cancellationToken).ConfigureAwait(false) is not SecretReply { Value: { } value })
            return new SecretResult(PromptStatus.Completed);
        // The secret is stored under the prompt's key. The result only reports that it was saved
        // and never carries the value.
        await secrets.SaveAsync(prompt.Key, Encoding.UTF8.GetBytes(value), cancellationToken).ConfigureAwait(false);
        return new SecretResult(PromptStatus.Answered, true);
    }

    /// <summary>
    /// Unlike the other prompts, a refused password throws OperationCanceledException instead of
    /// returning a Completed status.
    /// </summary>
    public async Task<string> EnterPasswordAsync(PasswordPrompt prompt, CancellationToken cancellationToken = default)
        => await ShowAsync(prompt, cancellationToken).ConfigureAwait(false) is PasswordReply { Value: { } value }
            ? value
            : throw new OperationCanceledException("The password prompt was refused.");

    /// <summary>
    /// A recorded answer stands unless the prompt asks to reconsider; otherwise the user's choice
    /// is recorded for the feature's subject and version.
    /// </summary>
    public async Task<ConsentResult> RequestConsentAsync(ConsentPrompt prompt, CancellationToken cancellationToken = default)
    {
        // This key puts the feature id where project consent puts the project's source. The answer
        // is therefore shared across projects for this feature and subject.
        var key = new ConsentKey(featureId, featureId, prompt.Subject);
        var decision = await consent.DecideAsync(key, prompt.Fingerprint, cancellationToken).ConfigureAwait(false);
        // With Reconsider false, any decision other than Ask returns without showing anything.
        // Only Ask, or an explicit Reconsider, reaches the queue.
        if (!prompt.Reconsider && decision != ConsentDecision.Ask)
            return new ConsentResult(PromptStatus.Completed, decision == ConsentDecision.Approved);
        if (await ShowAsync(prompt, cancellationToken).ConfigureAwait(false) is not ConsentReply reply)
            return new ConsentResult(PromptStatus.Completed);
        // The choice is recorded against the prompt's fingerprint, so a later DecideAsync with the
        // same fingerprint sees it.
        await consent.RecordAsync(key, prompt.Fingerprint, reply.Choice, cancellationToken).ConfigureAwait(false);
        // Every choice except Decline counts as granted.
        return new ConsentResult(PromptStatus.Answered, reply.Choice != ConsentChoice.Decline);
    }

    public async Task<IConsentObservation> ObserveConsentAsync(ConsentSubject subject, CancellationToken cancellationToken = default)
        => await consent.ObserveAsync(await KeyAsync(subject, cancellationToken).ConfigureAwait(false), subject.Fingerprint,
            cancellationToken).ConfigureAwait(false);

    public async Task<ConsentState> RevokeConsentAsync(ConsentSubject subject, CancellationToken cancellationToken = default)
        => ConsentObservation.ToState(await consent.RevokeAsync(await KeyAsync(subject, cancellationToken).ConfigureAwait(false),
            subject.Fingerprint, cancellationToken).ConfigureAwait(false));

    public async Task<ConsentState> RecordConsentAsync(ConsentSubject subject, bool granted, CancellationToken cancellationToken = default)
    {
        var key = await KeyAsync(subject, cancellationToken).ConfigureAwait(false);
        // A grant is recorded as AllowVersion and a refusal as Decline. The returned state is read
        // back from the records rather than assumed.
        await consent.RecordAsync(key, subject.Fingerprint, granted ? ConsentChoice.AllowVersion : ConsentChoice.Decline,
            cancellationToken).ConfigureAwait(false);
        return ConsentObservation.ToState(await consent.DecideAsync(key, subject.Fingerprint, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>A project's consent is keyed by where its code comes from: its origin, else its folder.</summary>
    private async Task<ConsentKey> KeyAsync(ConsentSubject subject, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(subject);
        // A project id with no working directory throws ArgumentException rather than falling back
        // to another key.
        var root = await workingDirectory(subject.ProjectId, cancellationToken).ConfigureAwait(false)
            ?? throw new ArgumentException("The consent names no known project.", nameof(subject));
        return new ConsentKey(ConsentSource.For(root), featureId, subject.Subject);
    }

    private async Task<PromptReply?> ShowAsync(Prompt prompt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // The linked source ends the prompt when either the caller cancels or the feature's
        // lifetime ends. Disposing it after the wait releases the link.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime);
        return await prompts.ShowAsync(featureId, featureName, prompt, linked.Token).ConfigureAwait(false);
    }
}
