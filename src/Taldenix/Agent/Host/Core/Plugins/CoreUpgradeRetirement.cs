/*
 * Retires the running core generations for a prepared upgrade on the plugin runtime. RetireAsync
 * claims retirement on the prepared upgrade and schedules RetireLoadedAsync. RetireLoadedAsync
 * makes two ordered passes over the affected generations and advances the ledger before each pass.
 * The claim is released by FinishRetirement, either in RetireAsync's catch when scheduling throws
 * or in RetireLoadedAsync's finally. A failure comes back as a result that carries a diagnostic
 * instead of an exception.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

public sealed partial class CoreUpgradeRetirement
{
    private readonly PluginRuntimeOperations runtime;
    private readonly PluginGenerationRegistry generations;
    private readonly CoreUpgradeLedger ledger;
    private readonly PluginPublicationState publication;
    private readonly Inference.InferenceUpgradeRestart inferenceRestart;

    public CoreUpgradeRetirement(
        PluginRuntimeOperations runtime,
        PluginGenerationRegistry generations,
        CoreUpgradeLedger ledger,
        PluginPublicationState publication,
        Inference.InferenceUpgradeRestart inferenceRestart)
    {
        this.runtime = runtime;
        this.generations = generations;
        this.ledger = ledger;
        this.publication = publication;
        this.inferenceRestart = inferenceRestart;
    }

    /// <summary>
    /// The claim is taken before scheduling, so it covers the whole run. If RunAsync itself throws,
    /// the claim is released here and the exception is rethrown.
    /// </summary>
    internal Task<CoreRetirementResult> RetireAsync(PreparedCoreUpgrade prepared, CoreUpgradeHandoff? handoff = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        prepared.ClaimRetirement();
        try
        {
            return runtime.RunAsync((stopping) => RetireLoadedAsync(prepared, handoff, stopping));
        }
        catch
        {
            prepared.FinishRetirement();
            throw;
        }
    }

    /// <summary>
    /// Retires the prepared scope's running generations, dependents first: the ledger moves to
    /// RetiringDependents for the generations that serve no role, then to RetiringTarget for the
    /// core providers, each released from its handoff before it goes. A failure is reported with
    /// the operation as recorded, and nothing is activated after it.
    /// </summary>
    private async Task<CoreRetirementResult> RetireLoadedAsync(PreparedCoreUpgrade prepared, CoreUpgradeHandoff? handoff,
        CancellationToken stopping)
    {
        // The operation id is read before the try so that the catch can reread the ledger record.
        Guid operationId = prepared.Requested.OperationId;
        try
        {
            handoff?.Validate(prepared);
            handoff?.PreserveSuspensions();
            // Only generations whose owner's plugin id is in the scope's affected set are kept.
            // The same ordered sequence is filtered twice, so owners without roles go in the first
            // pass and role-bearing owners in the second.
            var ordered = CoreUpgradeHandoff.RetirementOrder(prepared.Revision.Generations
                .Where(item => prepared.Scope.Affected.Contains(item.Owner.Candidate.PluginId)).Select(item => item.Owner));
            // Ledger calls pass CancellationToken.None, so the stopping token cannot cancel these
            // writes.
            var operation = await ledger.AdvanceAsync(operationId, CoreUpgradePhase.RetiringDependents, null, CancellationToken.None).ConfigureAwait(false);
            await RetireAllAsync(ordered.Where(owner => owner.Manifest.Roles.IsEmpty)).ConfigureAwait(false);
            operation = await ledger.AdvanceAsync(operationId, CoreUpgradePhase.RetiringTarget, null, CancellationToken.None).ConfigureAwait(false);
            await RetireAllAsync(ordered.Where(owner => !owner.Manifest.Roles.IsEmpty)).ConfigureAwait(false);
            return new CoreRetirementResult(operation, true, null);
        }
        catch (Exception error)
        {
            // The ledger is reread so that the diagnostic reflects the last phase actually
            // recorded. If the first advance threw, that phase is whatever preceded
            // RetiringDependents, and BeforeRetirement is applied to it.
            var operation = await ledger.GetAsync(operationId, CancellationToken.None).ConfigureAwait(false);
            return new CoreRetirementResult(operation, false, new CoreUpgradeDiagnostic("core-retirement-failed",
                "The running core could not be retired " + ExceptionLogText.Cause(error), CoreUpgradeLedger.BeforeRetirement(operation.Phase)));
        }
        finally { prepared.FinishRetirement(); }

        // Owners are handled one at a time, each released from the handoff when there is one. A
        // throw ends the loop, and the remaining owners in that pass are left as they are.
        async Task RetireAllAsync(IEnumerable<PluginHostedGeneration> owners)
        {
            foreach (var owner in owners)
            {
                if (handoff is not null) await handoff.ReleaseForRetirementAsync(owner).ConfigureAwait(false);
                // The outer await waits for BeginRetirementAsync to hand back its inner task, and
                // the inner await waits on that task, so the next owner starts only after it
                // completes.
                await await generations.BeginRetirementAsync(owner, false).ConfigureAwait(false);
            }
        }
    }
}
