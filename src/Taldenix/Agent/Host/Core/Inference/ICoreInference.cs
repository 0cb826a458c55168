using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

using SdkInference = Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>
/// Calculates and stores the serviceable core inference inventory.
/// </summary>
public interface ICoreInference
{
    /// <summary>
    /// Lists the stored inference engines without loading their backend providers.
    /// </summary>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<IReadOnlyList<ModelChoice>> ListModelsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists stored inference connections without requiring every backend provider to load.
    /// </summary>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<IReadOnlyList<ModelConnection>> ListConnectionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the connections of the current embedding role without requiring every provider to load.
    /// </summary>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<IReadOnlyList<ModelConnection>> ListEmbeddingEnginesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs one agentic turn through the selected engine.
    /// </summary>
    /// <param name="caller">The caller on whose behalf the turn runs.</param>
    /// <param name="connectionId">The chosen engine.</param>
    /// <param name="request">The conversation.</param>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<PluginTurnResult> RunTurnAsync(
        InferenceCaller caller,
        string connectionId,
        PluginTurnRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the central model inspected immediately before embedding.
    /// </summary>
    /// <param name="cancellationToken">Cancels startup.</param>
    Task<EmbeddingModelInfo> GetEmbeddingModelAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Embeds one request as the inspected model/backend role instance.
    /// </summary>
    /// <param name="caller">The authenticated public caller or explicit core product.</param>
    /// <param name="request">The text to embed.</param>
    /// <param name="expectedModel">The model the caller inspected.</param>
    /// <param name="cancellationToken">Cancels the embedding and detaches from its loaded role reference.</param>
    Task<EmbeddingVectors> EmbedAsync(
        InferenceCaller caller,
        SdkInference.EmbeddingRequest request,
        EmbeddingModelInfo expectedModel,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes one account connection's provider-reported time-window usage.
    /// </summary>
    /// <param name="connectionId">The connection to refresh.</param>
    /// <param name="afterCurrent">Whether usage rollover initiated the refresh.</param>
    /// <param name="cancellationToken">Cancels the refresh.</param>
    Task RefreshAccountUsageAsync(
        string connectionId,
        bool afterCurrent = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the loaded inference-account portion of the provider catalog.
    /// </summary>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<IReadOnlyList<ConnectionProviderView>> ListProvidersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists provider OAuth homes in deterministic scan-priority order.
    /// </summary>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<IReadOnlyList<string>> ListProviderHomeFoldersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a claim-before-open draft for an inference-account provider.
    /// </summary>
    /// <param name="providerId">The provider whose inputs are edited.</param>
    /// <param name="connectionId">The connection being edited, when editing.</param>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<ConnectionDraftView> OpenDraftAsync(
        string providerId,
        string connectionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a field write to a draft.
    /// </summary>
    /// <param name="draftId">The draft being edited.</param>
    /// <param name="value">The value the field is taking.</param>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<ConnectionDraftView> SetDraftFieldAsync(
        Guid draftId,
        ConnectionFieldValue value,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes a provider action inside a draft.
    /// </summary>
    /// <param name="draftId">The draft in which the action runs.</param>
    /// <param name="actionId">The declared action.</param>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<ConnectionDraftView> RunDraftActionAsync(
        Guid draftId,
        string actionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads a draft's current field values and action outcome.
    /// </summary>
    /// <param name="draftId">The draft to read.</param>
    /// <param name="cancellationToken">Cancels the call.</param>
    Task<ConnectionDraftView> ReadDraftAsync(
        Guid draftId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves a provider draft and returns the saved connection's identifier.
    /// </summary>
    /// <param name="draftId">The draft to save.</param>
    /// <param name="cancellationToken">Cancels the save.</param>
    Task<string> SaveDraftAsync(Guid draftId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes draft cleanup without publishing provider initiative or results.
    /// </summary>
    /// <param name="draftId">The draft to close.</param>
    /// <param name="cancellationToken">Cancels the close path.</param>
    Task CloseDraftAsync(Guid draftId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes one connection, deleting any managed supplementary folder it owns.
    /// </summary>
    /// <param name="connectionId">The connection to remove.</param>
    /// <param name="cancellationToken">Cancels the removal.</param>
    Task RemoveConnectionAsync(string connectionId, CancellationToken cancellationToken = default);
}
