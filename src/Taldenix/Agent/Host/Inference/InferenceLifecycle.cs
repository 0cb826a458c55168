/*
 * Runs the core.inference role through readiness, background activation, handoff and disposal.
 * WaitUntilReadyAsync checks the context, restores inherited account usage, registers the engine
 * package, prepares the relay publication and starts ActivateWhenReadyAsync without awaiting it.
 * CaptureAsync waits for that activation, withdraws the relay and serializes account usage into a
 * versioned JSON record that ReadState parses in the next generation. ReleaseAsync follows a
 * capture, either disposing the engines or reactivating the relay, and DisposeAsync cancels the
 * shared token and undoes only the steps the prepared, captured and registered flags show were
 * done.
 */
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Host.Inference;

/// <summary>
/// Registers the engine package at readiness and, once the generation is activated, activates the package,
/// builds the model list, brings the relay reply surface up, and starts the usage and model refreshes. At
/// handoff it withdraws the relay and passes the account usage observations to the successor.
/// </summary>
internal sealed class InferenceLifecycle(
    CoreServiceRegistration registration,
    InferenceGenerationIdentity identity,
    InferenceRelayPublication publication,
    AccountUsage accountUsage,
    RemoteEngineHost engines,
    Core.Drivers.DriverStore drivers,
    PluginGenerationRegistry generations,
    CoreUpgradeLedger ledger,
    ModelRefreshSchedule modelRefresh) : ICoreProviderReadiness, ICoreProviderHandoff, IAsyncDisposable
{
    /// <summary>
    /// Version stamp written by WriteState; ReadState rejects any record whose format differs.
    /// </summary>
    internal const int StateFormat = 1;

    /// <summary>
    /// Cancelled at disposal; every activation step and the model-list subscription run under this
    /// token rather than a caller's.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Null until readiness has run; kept so CaptureAsync and DisposeAsync can await the background
    /// activation.
    /// </summary>
    private Task? activation;
    private IAsyncDisposable? modelListChanges;
    /// <summary>
    /// Set right after each step succeeds, so a failure partway through readiness leaves
    /// DisposeAsync undoing only the completed steps.
    /// </summary>
    private bool prepared;
    private bool captured;
    private bool registered;

    public async ValueTask WaitUntilReadyAsync(CoreReadinessContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Roles must be exactly one entry, "core.inference", and RoleState may hold no other key;
        // IsDefault is tested first because SequenceEqual cannot enumerate a default
        // ImmutableArray.
        if (context.GenerationId != identity.GenerationId
            || context.Roles.IsDefault
            || !context.Roles.SequenceEqual(["core.inference"])
            || context.RoleState.Keys.Any(role => role != "core.inference"))
        {
            throw new ArgumentException("Inference readiness requires its provider identity and exact role.", nameof(context));
        }
        if (context.RoleState.TryGetValue("core.inference", out var inherited))
        {
            // Inherited state is restored before anything is registered; a record of the wrong
            // format throws InvalidDataException here and fails readiness.
            accountUsage.Restore(ReadState(inherited));
        }
        cancellationToken.ThrowIfCancellationRequested();

        // A package is built only when the registry returns a directory for this identity and
        // role; a null directory throws.
        var package = (generations.EngineOwnerDirectory(identity, "core.inference") is { } directory
            ? new Core.Drivers.DriverPackage(identity, identity.PluginId, identity.Version, directory)
            : null) ?? throw new InvalidOperationException("The core.inference generation has no installed package.");
        await drivers.RegisterPackageAsync(package, cancellationToken).ConfigureAwait(false);
        registered = true;
        publication.Prepare(identity);
        prepared = true;
        // Deliberately not awaited: readiness returns while activation waits for the registration
        // to activate this generation.
        activation = ActivateWhenReadyAsync(context);
    }

    private async Task ActivateWhenReadyAsync(CoreReadinessContext context)
    {
        try
        {
            await registration.RunWhenActivatedAsync(context, async () =>
            {
                await drivers.ActivatePackageAsync(identity).ConfigureAwait(false);
                // The ledger's Healthy and Previous candidates for this role are kept, OfType
                // drops whichever is null, and their source locations become the retained
                // packages; with only Healthy set, one location is passed.
                var history = ledger.Current.Roles.FirstOrDefault(role => role.RoleId == "core.inference");
                await drivers.SetRetainedPackagesAsync(
                    new[] { history?.Healthy, history?.Previous }.OfType<CandidateKey>().Select(candidate => candidate.SourceLocation),
                    stopping.Token).ConfigureAwait(false);
                // An unreadable model folder leaves the model list unbuilt rather than failing activation.
                try
                {
                    await engines.InitializeModelsAsync(stopping.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Serilog.Log.Warning(ex, "The Tensor model list was not built at activation");
                }

                await publication.ActivateAsync(stopping.Token).ConfigureAwait(false);
                modelRefresh.Start();
                accountUsage.Start();
                // The subscription handle is stored so DisposeAsync can end it; each model-list
                // change refreshes the engine routes.
                modelListChanges = await engines.SubscribeModelListAsync(_ =>
                {
                    modelRefresh.RefreshEngineRoutes();
                    return ValueTask.CompletedTask;
                }, stopping.Token).ConfigureAwait(false);
            }, stopping.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
    }

    public async ValueTask<ImmutableDictionary<string, JsonElement>> CaptureAsync(CoreHandoffContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Same identity and role check as readiness, without the RoleState condition.
        if (context.GenerationId != identity.GenerationId
            || context.Roles.IsDefault
            || !context.Roles.SequenceEqual(["core.inference"]))
        {
            throw new ArgumentException("Inference handoff requires its provider identity and exact role.", nameof(context));
        }

        var activating = activation;
        if (activating is not null)
        {
            // The caller's token cancels only this wait, not the activation; a faulted activation
            // rethrows here and the capture fails.
            await activating.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        // Withdrawn as replacing, and captured is set so ReleaseAsync acts and DisposeAsync skips
        // a second withdrawal.
        publication.Withdraw(replacing: true);
        captured = true;
        return ImmutableDictionary<string, JsonElement>.Empty.Add("core.inference", WriteState(accountUsage.Capture()));
    }

    /// <summary>The provider's continuity record: the account usage observations the shared account
    /// usage service retains, so a successor generation can restore them at its readiness.</summary>
    internal static JsonElement WriteState(IEnumerable<AccountUsageView> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);
        var rows = new JsonArray();
        // Each view is converted to the relay's row shape and serialized with the shared inference
        // JSON options, matching the type ReadState deserializes.
        foreach (var row in observations.Select(view => JsonSerializer.SerializeToNode(InferenceRelayPublication.Row(view), Taldenix.Agent.Sdk.Inference.InferenceJson.Options)))
        {
            rows.Add(row);
        }
        var root = new JsonObject
        {
            ["format"] = StateFormat,
            ["accountUsage"] = rows,
        };
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>The observations a successor generation restores at its readiness.</summary>
    internal static IReadOnlyList<AccountUsageView> ReadState(JsonElement state)
    {
        // The record must be an object whose format is the number 1 and whose accountUsage is an
        // array; any other shape throws.
        if (state.ValueKind != JsonValueKind.Object
            || !state.TryGetProperty("format", out var format)
            || format.ValueKind != JsonValueKind.Number
            || format.GetInt32() != StateFormat
            || !state.TryGetProperty("accountUsage", out var rows)
            || rows.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException($"The core.inference role state is not format {StateFormat}.");
        }
        List<AccountUsageView> values = [];
        values.AddRange(rows.EnumerateArray().Select(item =>
        {
            // A JSON null element deserializes to null and is rejected rather than skipped.
            var row = item.Deserialize<Taldenix.Agent.Host.Core.Inference.InferenceAccountUsageRow>(Taldenix.Agent.Sdk.Inference.InferenceJson.Options)
                ?? throw new InvalidDataException("The core.inference role state holds an empty account usage row.");
            return new AccountUsageView(
                row.ConnectionId,
                row.DisplayName,
                row.ConfigurationVersion,
                row.Generation,
                row.State,
                row.Snapshot,
                row.LastAttempt,
                row.Diagnostic);
        }));
        return values;
    }

    public async ValueTask ReleaseAsync(bool retiring)
    {
        // Does nothing unless a capture happened, and clears the flag so a repeated call also does
        // nothing.
        if (!captured) return;
        captured = false;
        if (retiring)
        {
            await engines.DisposeAsync().ConfigureAwait(false);
        }
        else
        {
            // Not retiring means the handoff did not complete, so this generation brings its relay
            // back up.
            await publication.ActivateAsync(stopping.Token).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops any pending activation step before the task is awaited.
        await stopping.CancelAsync().ConfigureAwait(false);
        var current = activation;
        if (current is not null)
        {
            try
            {
                await current.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown so the remaining teardown still runs.
                Serilog.Log.Warning(ex, "The core.inference activation ended with an error before disposal");
            }
        }
        var changes = modelListChanges;
        if (changes is not null) await changes.DisposeAsync().ConfigureAwait(false);
        // Withdraws as not replacing only if readiness prepared the publication and no capture has
        // already withdrawn it.
        if (prepared && !captured) publication.Withdraw(replacing: false);
        await publication.DisposeAsync().ConfigureAwait(false);
        if (registered)
        {
            // The package is retired only if readiness got as far as registering it.
            await drivers.RetirePackageAsync(identity).ConfigureAwait(false);
        }
        stopping.Dispose();
    }
}
