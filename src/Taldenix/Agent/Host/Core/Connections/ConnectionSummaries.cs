/*
 * Turns stored connections into the cards a connections page draws. ListAsync covers connections
 * without a tensor engine, joining each with its provider definition, the catalog's listed models
 * and the catalog's per-connection state. ListEnginesAsync covers connections with a tensor
 * engine, opening each one's settings to read the chosen model and install status. DownloadAsync
 * opens one engine's settings and runs its enabled install action. Every settings object these
 * methods open is disposed in a finally block.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.Setup;
using Taldenix.Agent.Host.Inference.Settings;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.UI.Settings;
using Serilog;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>An engine connection as the card a connections list draws.</summary>
public sealed record EngineSummary(string ConnectionId, string Name, SetupIcon? Icon, string? PackName, string Tasks, long? Size, SetupInstallState? State, ConnectionChip? Chip);

/// <summary>
/// Builds the summaries a connections page draws: service connections and engines, with the model a connection is using already named.
/// </summary>
public sealed class ConnectionSummaries(ConnectionService connections, ModelCatalog models, ITensorEngines engines)
{
    /// <summary>
    /// Used both to find the model choice field and to query that field's choices.
    /// </summary>
    private const string ModelFieldId = "model";

    public async Task<IReadOnlyList<ConnectionSummary>> ListAsync(CancellationToken cancellationToken)
    {
        var stored = await connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
        // Lookup by connection id; a missing key yields an empty sequence, not an exception.
        var listed = (await models.ListAsync(cancellationToken).ConfigureAwait(false)).ToLookup(choice => choice.ConnectionId, StringComparer.Ordinal);
        var states = (await models.ListConnectionsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(state => state.ConnectionId, StringComparer.Ordinal);

        var summaries = new List<ConnectionSummary>();
        // Engine connections are skipped here and listed by ListEnginesAsync instead.
        foreach (var connection in stored.Where(connection => connection.TensorEngine is null))
        {
            var provider = connections.Providers.FirstOrDefault(definition => definition.Id == connection.ProviderId);
            var state = states.GetValueOrDefault(connection.Id);
            // Null when the catalog keeps no state for the connection, and a null count never
            // yields Ready in ChipFor. With state and 3 listed models, the count is 3.
            var count = state is null ? default(int?) : listed[connection.Id].Count();
            var modelId = connection.ModelId;
            // Shows the listed model's display name, or the raw id if no listed model matches; a
            // null or empty id gives no model.
            var model = modelId is { Length: > 0 }
                ? listed[connection.Id].FirstOrDefault(choice => choice.ModelId == modelId)?.DisplayName ?? modelId
                : null;
            // Without a provider definition, the name falls back to ProviderId, there is no icon,
            // and the chip is Unavailable.
            summaries.Add(new ConnectionSummary(connection.Id, connection.DisplayName,
                provider?.DisplayName ?? connection.ProviderId, provider?.Icon, model, count,
                models.LastRefreshed(connection.Id), ChipFor(provider is not null, provider?.Group, state?.IsAuthenticated, count)));
        }

        return summaries.AsReadOnly();
    }

    public async Task<IReadOnlyList<EngineSummary>> ListEnginesAsync(CancellationToken cancellationToken)
    {
        var result = new List<EngineSummary>();
        var stored = await connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var connection in stored.Where(connection => connection.TensorEngine is not null))
        {
            // The kind is matched by comparing its implementation id with the connection's
            // Endpoint; with no match, the card has no icon, empty tasks and the Unavailable chip.
            var kind = engines.Kinds.FirstOrDefault(item => item.Implementation.Id == connection.Endpoint);
            if (kind is null)
            {
                result.Add(new EngineSummary(connection.Id, connection.DisplayName, null, null, string.Empty, null, null, ConnectionChip.Unavailable));
                continue;
            }

            EngineSettings opened;
            try
            {
                // Cancellation propagates. Any other failure is logged and becomes an Unavailable
                // card that keeps the kind's icon and tasks.
                opened = await engines.EditSettingsAsync(connection.Id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log.Warning(exception, "The settings of engine connection {ConnectionId} could not be opened", connection.Id);
                result.Add(new EngineSummary(connection.Id, connection.DisplayName, kind.Icon, null, EngineKindText.Tasks(kind), null, null,
                    ConnectionChip.Unavailable));
                continue;
            }

            try
            {
                var fields = opened.Settings.Steps.SelectMany(step => step.Sections).SelectMany(section => section.Fields);
                SetupChoice? model = null;
                // Only a non-empty value in a choice field whose id is "model" leads to a choices
                // query.
                if (fields.OfType<SetupChoiceField>().FirstOrDefault(field => field.Description.Id == ModelFieldId) is { Value: { Length: > 0 } value })
                {
                    // Keeps the returned choice whose value equals the saved one; if none matches,
                    // the card shows no model name or size.
                    model = (await opened.Manager.QueryChoicesAsync(opened.Settings, ModelFieldId, new SetupChoiceQuery(string.Empty, null, 200), cancellationToken)
                        .ConfigureAwait(false)).Choices.FirstOrDefault(choice => choice.Value == value);
                }

                // Reads the state of the first install status field; only Installed earns the
                // Ready chip, and any other state gets no chip.
                var installState = fields.OfType<SetupInstallStatusField>().FirstOrDefault()?.Status.State;
                result.Add(new EngineSummary(connection.Id, connection.DisplayName, kind.Icon, model?.DisplayName, EngineKindText.Tasks(kind), model?.Install?.Size,
                    installState, installState == SetupInstallState.Installed ? ConnectionChip.Ready : null));
            }
            finally
            {
                // Disposed even when the query throws, and such an exception leaves
                // ListEnginesAsync uncaught.
                await opened.DisposeAsync();
            }
        }

        return result.AsReadOnly();
    }

    public async Task DownloadAsync(string connectionId, IProgress<SetupProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        var settings = await engines.EditSettingsAsync(connectionId, cancellationToken).ConfigureAwait(false);
        try
        {
            // Takes the first enabled install action across all status fields; if there is none,
            // the call throws before anything runs.
            var action = settings.Settings.Steps.SelectMany(step => step.Sections).SelectMany(section => section.Fields).OfType<SetupInstallStatusField>()
                .SelectMany(field => field.Status.Actions)
                .FirstOrDefault(action => action.Purpose == SetupActionPurpose.Install && action.IsEnabled)
                ?? throw new InvalidOperationException("This engine's model has nothing to download.");
            var result = await settings.Manager.RunAsync(settings.Settings, action.Id, progress, cancellationToken).ConfigureAwait(false);
            // Any end state other than Completed throws, using the first issue's message when
            // there is one.
            if (result.State != SetupActionState.Completed)
            {
                throw new InvalidOperationException(result.Issues is { Count: > 0 } issues ? issues[0].Message : "The download did not complete.");
            }
        }
        finally
        {
            // Disposed whether the run succeeded or threw.
            await settings.DisposeAsync();
        }
    }

    /// <summary>
    /// The connection's chip: unavailable, signing back in, signed in, or ready; none while it lists no models.
    /// </summary>
    internal static ConnectionChip? ChipFor(bool registered, SetupProviderGroup? group, bool? authenticated, int? modelCount) =>
        registered
            ? authenticated == false
                ? ConnectionChip.SignInAgain
                : group == SetupProviderGroup.ThisComputer && authenticated == true
                    ? ConnectionChip.SignedIn
                    : modelCount > 0
                        ? ConnectionChip.Ready
                        : null
            : ConnectionChip.Unavailable;
}
