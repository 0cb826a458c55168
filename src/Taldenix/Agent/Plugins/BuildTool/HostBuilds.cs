using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.BuildTool.Contracts;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>
/// Builds a host for another plugin (the remote plugin's host updates): runs the session's named action of its
/// default workspace as a build run, waits for it to end and answers with the bundle folder the action names.
/// </summary>
internal sealed class HostBuilds(BuildToolServices services, IFileAccess files) : IHostBuilds
{
    private readonly BuildRuns runs = new(services, files);

    public async Task<HostBuildResult> BuildAsync(Guid sessionId, string actionName, CancellationToken cancellationToken)
    {
        Guid runId;
        try
        {
            runId = await runs.StartAsync(sessionId,
                new BuildStart("action", actionName, new Dictionary<string, string>(), "", null, null, null, null, null, null, true, false, null!),
                cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException refused)
        {
            return new HostBuildResult(false, null!, null!, refused.Message);
        }
        var owner = new ConversationOwner(sessionId);
        // The run's reservation ends only once its summary is stored, so the stored state is final after it.
        if (services.Coordinator.Find(owner, runId) is { } run)
            await run.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        var store = await services.Coordinator.StoreAsync(owner, cancellationToken).ConfigureAwait(false);
        var summary = await store.ReadSummaryAsync(runId, cancellationToken).ConfigureAwait(false);
        var admission = await store.ReadAdmissionAsync(runId, cancellationToken).ConfigureAwait(false);
        var bundle = admission?.Recipe.HostBundlePath is { Length: > 0 } relative ? Path.GetFullPath(Path.Combine(admission.Workspace, relative)) : null;
        var succeeded = summary?.State == "succeeded" && bundle is not null;
        return new HostBuildResult(succeeded, bundle!, store.OutputPath(runId),
            succeeded ? null! : bundle is null ? $"The action {actionName} names no host bundle." : $"The build ended {summary?.State ?? "without a summary"}.");
    }
}
