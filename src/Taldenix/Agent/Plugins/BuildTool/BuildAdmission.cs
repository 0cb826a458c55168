/*
 * Admits a request from one of the mutating build tools and turns it into a started build run, or
 * into a refusal. AdmitAsync resolves the workspace, checks that the host can start processes, and
 * checks that there is a session to show the run under. It then opens the owner's run store and
 * lets the caller's recipe callback build a Choice for a fresh run id. Every step is passed
 * through the operation policy before StartAsync adds a baseline, reserves the run with the
 * coordinator, writes the admitted record, and only then accepts and starts the run. AdmitAsync
 * then waits for up to waitMs and reports the run.
 */
namespace Taldenix.Agent.Plugins.BuildTool;

using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

/// <summary>
/// The admission path the mutating tools share. Each step is asked through the operation
/// policy before anything runs, so a denial is a denial up front rather than a failure
/// halfway through.
///
/// Admission is taken to its durable end — the run is fully reserved <i>and</i> its record is
/// written — before a result is allowed. A reservation is not an accepted run: answering
/// while the store is still being written would let a caller watch a run that, if the write
/// then failed, is not there.
/// </summary>
internal sealed class BuildAdmission(BuildToolServices services)
{
    public async Task<AgentToolResult> AdmitAsync(
        string name,
        JsonElement input,
        AgentToolExecutionContext context,
        int timeoutMs,
        int waitMs,
        Func<WorkspaceConfiguration, Guid, BuildRunStore, Task<Choice>> recipe,
        CancellationToken cancellationToken)
    {
        // Only the problem from ConfigurationAsync is dereferenced, and only when the
        // configuration is null, so the pair is taken as one value or the other.
        var (configuration, workspaceProblem) = await BuildWorkspaces
            .ConfigurationAsync(input, context, cancellationToken).ConfigureAwait(false);
        if (configuration is null)
        {
            return BuildResults.Refuse(services, context, name, workspaceProblem!);
        }

        var cannot = services.Processes.Capabilities.UnavailableReason;
        if (cannot is not null)
        {
            return BuildResults.Refuse(services, context, name, ToolErrors.Unsupported(
                "the host cannot start processes: " + cannot));
        }

        // A worker reports under its originating session, and any other caller uses its own owner
        // id. An empty Guid from either source is refused.
        var sessionId = context.OriginatingSessionId ?? context.Owner.Id;
        if (sessionId == Guid.Empty)
        {
            return BuildResults.Refuse(services, context, name, ToolErrors.Unsupported(
                "this worker has no originating session to show its build under"));
        }

        BuildRunStore store;
        try
        {
            // Only IO and access failures while opening the store become a refusal. Other
            // exceptions, cancellation included, propagate.
            store = await services.Coordinator.StoreAsync(context.Owner, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            return BuildResults.Refuse(
                services, context, name, ToolErrors.IoFailure("The run store", caught.Message));
        }

        // The run id is fixed before the recipe is built, so the recipe can use it with the store.
        // StartAsync later uses the same id.
        var runId = Guid.NewGuid();
        var admitted = await recipe(configuration, runId, store).ConfigureAwait(false);
        // Any missing piece refuses the request. When Problem is null but Recipe or Request is
        // also null, a generic invalid-input diagnostic stands in its place.
        if (admitted.Problem is not null || admitted.Recipe is null || admitted.Request is null)
        {
            return BuildResults.Refuse(
                services, context, name, admitted.Problem ?? ToolErrors.InvalidInput("request", "names nothing to run"));
        }

        var captured = admitted.Recipe;
        // A host-install recipe from a caller with no originating session also needs the owner's
        // own session to be open. Callers with an originating session skip this check.
        if (captured.Purpose == "host-install"
            && context.OriginatingSessionId is null
            && !await services.Sessions.IsSessionOpenAsync(context.Owner.Id, cancellationToken).ConfigureAwait(false))
        {
            return BuildResults.Refuse(
                services,
                context,
                name,
                HostUpgradeKinds.Diagnostic(new HostUpgradeError(
                    HostUpgradeErrorKind.UpgradeWrongOwner,
                    HostUpgradeError.For(HostUpgradeErrorKind.UpgradeWrongOwner).Message + " The session is not open.")));
        }

        // The whole recipe is checked before anything runs, and the first denied step refuses the
        // entire request, so a recipe that is only partly allowed runs none of its steps. The
        // first element of Argv is the program and the rest are its arguments.
        foreach (var step in captured.Steps)
        {
            var decision = await context.OperationPolicy.CheckAsync(
                new ProcessOperation(
                    step.Argv[0],
                    new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                        new System.Collections.Generic.List<string>(System.Linq.Enumerable.Skip(step.Argv, 1))),
                    step.WorkingDirectory),
                cancellationToken).ConfigureAwait(false);
            if (!decision.Allowed)
            {
                return BuildResults.Refuse(services, context, name, ToolErrors.Denied(name));
            }
        }

        var caller = new ConversationCommandSource(context.Owner, context.RunId, context.InvocationId);
        var (run, refused) = await StartAsync(
            captured, admitted.Request, runId, context.ProjectId, context.Owner, sessionId,
            configuration.Workspace, caller, store, TimeSpan.FromMilliseconds(timeoutMs),
            cancellationToken).ConfigureAwait(false);
        if (run is null)
        {
            return BuildResults.Refuse(services, context, name, refused!);
        }

        // waitMs only bounds how long this call waits before it reports. timeoutMs was handed to
        // the run itself.
        await BuildRunCoordinator.WaitAsync(run, TimeSpan.FromMilliseconds(waitMs), cancellationToken)
            .ConfigureAwait(false);
        return BuildResults.Run(services, context, run, name);
    }

    /// <summary>
    /// The durable end of admission: the run is reserved and its record is on disk. Taking a
    /// result here, before the write has returned, is the defect this exists to remove.
    /// </summary>
    internal async Task<(BuildRun? Run, ToolDiagnostic? Problem)> StartAsync(
        BuildRunRecipe recipe,
        RunRequest request,
        Guid runId,
        Guid projectId,
        ConversationOwner owner,
        Guid sessionId,
        string workspace,
        ConversationCommandSource caller,
        BuildRunStore store,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The baseline is captured at admission. This copy of the recipe is what both the run and
        // its stored record carry.
        var admissionRecipe = recipe with
        {
            Baseline = await BaselineAsync(
                owner, services.Sessions, services.BackgroundWorkers, cancellationToken).ConfigureAwait(false),
        };
        var run = new BuildRun(
            runId,
            admissionRecipe,
            projectId,
            owner,
            sessionId,
            workspace,
            caller,
            store,
            timeout,
            request,
            services.Coordinator.StopToken);

        // A null holder means the coordinator is busy with no run to name; otherwise the holding
        // run's id is reported. The run that was never reserved is disposed here because nothing
        // else owns it.
        if (!services.Coordinator.TryReserve(run, out var holder))
        {
            run.Dispose();
            return (null, holder is null ? ToolErrors.BusyElsewhere() : ToolErrors.Busy(holder.RunId));
        }

        try
        {
            await store.WriteAdmittedAsync(
                runId,
                new BuildRunAdmission(owner, caller, run.Started, workspace, admissionRecipe, (int)timeout.TotalMilliseconds),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException
                                       or OperationCanceledException)
        {
            // The reservation is given back on every caught write failure, cancellation included,
            // so a failed write never leaves a run holding the slot. Cancellation is rethrown
            // rather than turned into a diagnostic.
            services.Coordinator.Release(run);
            if (caught is OperationCanceledException)
            {
                throw;
            }

            return (null, ToolErrors.IoFailure("The run store", caught.Message));
        }

        // Accept and Start come only after the write has returned, so a run is accepted only once
        // its record exists.
        services.Coordinator.Accept(run);
        services.Coordinator.Start(run, services.Runner.RunAsync);
        return (run, null);
    }

    /// <summary>
    /// What the worker's checkout was when the build began. A session that is not a worker
    /// is recorded as dev.
    /// </summary>
    internal static async Task<BuildRunBaseline> BaselineAsync(
        ConversationOwner owner,
        ISessionManager sessions,
        IBackgroundWorkers workers,
        CancellationToken cancellationToken)
    {
        // A session that is missing or is not a worker gets the fixed session/dev baseline.
        var session = await sessions.GetSessionAsync(owner.Id, cancellationToken).ConfigureAwait(false);
        if (session is null || session.Kind != ConversationKind.Worker)
        {
            return new BuildRunBaseline("session", "dev");
        }

        // A worker with no record, no workspace or no requested source ref is recorded with an
        // empty ref.
        var worker = await workers.GetAsync(owner.Id, cancellationToken).ConfigureAwait(false);
        return new BuildRunBaseline(
            "worker",
            worker?.Workspace?.RequestedSourceRef ?? "");
    }

    /// <summary>
    /// Holds the outcome of the recipe callback. AdmitAsync treats it as admitted only when Problem
    /// is null and both Recipe and Request are set.
    /// </summary>
    internal sealed record Choice(
        BuildRunRecipe? Recipe,
        RunRequest? Request,
        ToolDiagnostic? Problem);
}
