/*
 * Captures per-role handoff state from the affected plugin generations of a prepared core upgrade,
 * then injects it into the replacement cohort's initial contexts. CaptureAsync walks affected
 * generations children-first, begins each published handoff and merges the returned state. Apply
 * and Validate require that capture to have finished. DisposeAsync winds the attempts down in
 * reverse and drops the captured state. After PreserveSuspensions it keeps the suspensions of
 * successfully prepared attempts instead of disposing them.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System.Collections.Immutable;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class CoreUpgradeHandoff(PreparedCoreUpgrade prepared, PluginPublicationState publication) : IAsyncDisposable
{
    /// <summary>
    /// Attempts tagged with the generation id they were begun for, kept in begin order.
    /// </summary>
    private readonly List<(Guid Scope, CoreHandoffAttempt Attempt)> attempts = [];
    /// <summary>
    /// Captured state keyed by role id and merged across generations; Apply rejects any key that is
    /// not bound in the replacement cohort.
    /// </summary>
    private ImmutableDictionary<string, JsonElement> state = ImmutableDictionary<string, JsonElement>.Empty;
    private bool captured;
    private bool retirementStarted;

    internal async Task CaptureAsync(CancellationToken cancellationToken)
    {
        // Also trips after a failed capture, because attempts already begun stay recorded, so one
        // instance runs capture at most once.
        if (captured || attempts.Count != 0)
        {
            throw new InvalidOperationException("Handoff capture has already started.");
        }
        // A single snapshot is read so every generation is checked against the same publication.
        PluginPublication snapshot = publication.Current;
        PluginHostedGeneration[] affected = prepared.Revision.Generations.Where(item => prepared.Scope.Affected.Contains(item.Owner.Candidate.PluginId)).Select(item => item.Owner).ToArray();
        foreach (PluginHostedGeneration owner in RetirementOrder(affected))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The published generation must be exactly the prepared one; a plugin republished in
            // between stops the capture.
            if (!snapshot.Generations.TryGetValue(owner.Candidate.PluginId, out PublishedPluginGeneration? published) || published.GenerationId != owner.Lifetime.GenerationId)
            {
                throw new InvalidOperationException("Handoff requires the exact published prepared generation.");
            }
            // Generations that publish no handoff contribute no state and leave no attempt to
            // release.
            if (published.CoreHandoff is not PublishedCoreHandoff expectation)
            {
                continue;
            }
            CoreHandoffAttempt attempt = expectation.Begin(new CoreHandoffContext(
                prepared.Requested.OperationId,
                owner.Lifetime.GenerationId,
                owner.Manifest.Roles.Select(role => role.Id).Order(StringComparer.Ordinal).ToArray().ToImmutableArray()), cancellationToken);
            // Recorded before awaiting so DisposeAsync still releases an attempt whose result
            // fails or is cancelled.
            attempts.Add((owner.Lifetime.GenerationId, attempt));
            CoreHandoffResult result = await attempt.Result.ConfigureAwait(false);
            if (!result.Prepared)
            {
                throw new CoreHandoffCaptureException(owner.Candidate, result.Failure ?? "because the provider is unavailable.");
            }
            // A role key already captured with a different value makes AddRange throw.
            state = state.AddRange(result.State);
        }
        // Cancellation after the last attempt still leaves the handoff uncaptured.
        cancellationToken.ThrowIfCancellationRequested();
        captured = true;
    }

    internal ImmutableArray<CoreInitialContext> Apply(PreparedCoreActivation activation, ImmutableArray<CoreInitialContext> contexts)
    {
        if (!captured)
        {
            throw new InvalidOperationException("Checkpoint mapping requires completed handoff capture.");
        }
        // Every captured role must appear among the effective bindings, otherwise its state would
        // be dropped.
        if (state.Keys.Except(activation.Effective.Select(binding => binding.RoleId), StringComparer.Ordinal).Any())
        {
            throw new InvalidOperationException("The replacement cohort does not cover every captured role.");
        }
        // Each context gains only the roles bound to its own candidate: with state {a, b} and
        // bindings a→X, b→Y, context X receives a and context Y receives b.
        return [.. contexts.Select(context => context with
        {
            RoleState = context.RoleState.AddRange(state.Where(pair => activation.Effective.Any(binding => binding.Candidate == context.Candidate && binding.RoleId == pair.Key))),
        })];
    }

    internal void Validate(PreparedCoreUpgrade expected)
    {
        // Reference identity, not value equality, ties retirement to the very upgrade this handoff
        // captured.
        if (!ReferenceEquals(prepared, expected) || !captured)
        {
            throw new InvalidOperationException("Retirement requires the completed handoff for this prepared upgrade.");
        }
    }

    /// <summary>
    /// Once set, DisposeAsync keeps the suspensions of successfully prepared attempts rather than
    /// disposing them.
    /// </summary>
    internal void PreserveSuspensions() => retirementStarted = true;
    /// <summary>
    /// A generation without a handoff yields the default tuple, whose null Attempt falls through to
    /// a completed task.
    /// </summary>
    internal Task ReleaseForRetirementAsync(PluginHostedGeneration owner)
        => attempts.SingleOrDefault(item => item.Scope == owner.Lifetime.GenerationId).Attempt?.FinishAsync(true) ?? Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        Exception? failure = null;
        // Reverse begin order, so parents are wound down before the children captured ahead of
        // them.
        foreach ((Guid _, CoreHandoffAttempt attempt) in attempts.AsEnumerable().Reverse())
        {
            try
            {
                // Result.Result is read only after IsCompletedSuccessfully, so it neither blocks
                // nor rethrows.
                if (retirementStarted && attempt.Result.IsCompletedSuccessfully && attempt.Result.Result.Prepared)
                {
                    await attempt.PreserveSuspensionAsync().ConfigureAwait(false);
                    continue;
                }
                await attempt.DisposeAsync().ConfigureAwait(false);
            }
            catch (CoreHandoffReleaseException exception)
            {
                // Only release failures are collected; the first is rethrown after every attempt
                // is handled, while any other exception escapes at once.
                failure ??= exception;
            }
        }
        attempts.Clear();
        state = ImmutableDictionary<string, JsonElement>.Empty;
        if (failure is not null)
        {
            throw failure;
        }
    }

    /// <summary>
    /// Orders children first: a generation is ready once no remaining generation lists it among its
    /// Parents. With B.Parents containing A, the first round yields B and the second A, giving [B,
    /// A]. Parents outside the given set are ignored, and a round with nothing ready means a cycle.
    /// </summary>
    internal static IReadOnlyList<PluginHostedGeneration> RetirementOrder(IEnumerable<PluginHostedGeneration> generations)
    {
        List<PluginHostedGeneration> remaining = generations.ToList();
        List<PluginHostedGeneration> ordered = [];
        while (remaining.Count != 0)
        {
            PluginHostedGeneration[] ready = remaining.Where(owner => !remaining.Any(child => child.Parents.Contains(owner))).ToArray();
            if (ready.Length == 0)
            {
                throw new InvalidOperationException("Physical provider dependencies contain a cycle.");
            }
            ordered.AddRange(ready);
            foreach (PluginHostedGeneration item in ready)
            {
                remaining.Remove(item);
            }
        }
        return ordered;
    }
}

/// <summary>
/// The message names the candidate by plugin id, version and source location before the provider's
/// reason.
/// </summary>
internal sealed class CoreHandoffCaptureException(CandidateKey candidate, string reason)
    : InvalidOperationException($"{candidate.PluginId}:{candidate.Version}+{candidate.SourceLocation} cannot prepare handoff state: {reason}")
{
    internal CandidateKey Candidate { get; } = candidate;
}
