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

    internal Task<CoreRetirementResult> RetireAsync(PreparedCoreUpgrade prepared, CoreUpgradeHandoff? handoff = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        // The claim is taken before scheduling so a second retirement of the same prepared upgrade
        // cannot start; if scheduling throws, the claim is released so a later attempt can still
        // retire it.
        prepared.ClaimRetirement();
        try
        {
            return runtime.RunAsync((stopping) => RetireLoadedAsync(prepared, handoff, stopping));
        }
        catch
        {
            // Only a synchronous failure of RunAsync lands here; once the work is scheduled,
            // releasing the claim is left to the scheduled work.
            prepared.FinishRetirement();
            throw;
        }
    }
}
