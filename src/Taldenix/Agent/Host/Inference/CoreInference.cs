/*
 * Routes plugin turns, embedding calls and connection-settings actions through one class holding
 * the model catalog, connection store, engine host, settings, LLM runtime and account usage. Most
 * members forward directly to one of these services. RunTurnAsync turns an SDK turn request into
 * library session options, starts a session, drains its event stream and folds the events into one
 * result. EmbedAsync rereads the configured embedding engine, checks that it still matches the
 * model the caller expects, and only then embeds. It also converts the library's too-long-input
 * exception into the SDK's.
 */
using System.Globalization;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using LlmAgentContext = Taldenix.Inference.Connect.LLM.LlmAgentContext;
using LlmAgentContextEntry = Taldenix.Inference.Connect.LLM.LlmAgentContextEntry;
using LlmToolOutputText = Taldenix.Inference.Common.LLM.LlmToolOutputText;

namespace Taldenix.Agent.Host.Inference;

/// <summary>
/// The runtime's composition of the agent's inference: the faculty the whole runtime routes inference through, whether the work
/// is a plugin's turn or a settings action; and the place the SDK's contract vocabulary is mirrored to and from the inference libraries.
/// </summary>
internal sealed class CoreInference : ICoreInference
{
  private readonly ConnectionDrafts drafts;
  private readonly ConnectionService connections;
  private readonly Taldenix.Agent.Host.Core.Connections.RemoteEngineHost engines;
  private readonly CoreSettings settings;
  private readonly ILlmRuntime runtime;
  private readonly ModelCatalog catalog;
  private readonly AccountUsage accountUsage;

  public CoreInference(
    ILlmRuntime runtime,
    ModelCatalog catalog,
    AccountUsage accountUsage,
    Taldenix.Agent.Host.Core.Connections.RemoteEngineHost engines,
    CoreSettings settings,
    ConnectionDrafts drafts,
    ConnectionService connections)
  {
    this.drafts = drafts;
    this.connections = connections;
    this.engines = engines;
    this.settings = settings;
    this.runtime = runtime;
    this.catalog = catalog;
    this.accountUsage = accountUsage;
  }

  public Task<IReadOnlyList<ModelChoice>> ListModelsAsync(
    CancellationToken cancellationToken = default) =>
    catalog.ListAsync(cancellationToken);

  public Task<IReadOnlyList<ModelConnection>> ListConnectionsAsync(
    CancellationToken cancellationToken = default) =>
    catalog.ListConnectionsAsync(cancellationToken);

  public async Task<IReadOnlyList<ModelConnection>> ListEmbeddingEnginesAsync(
    CancellationToken cancellationToken = default)
  {
    // Collects the implementation ids of engine kinds that support the Embedding task. A stored
    // connection qualifies only if it has a TensorEngine and its Endpoint equals one of these ids.
    // For example, with kinds {"x"}, a connection with Endpoint "x" but a null TensorEngine is
    // left out.
    HashSet<string> kinds = engines.Kinds.Where(kind =>
      kind.Implementation.Tasks.Contains(InferenceTask.Embedding)).Select(
      kind => kind.Implementation.Id).ToHashSet();
    List<ModelConnection> found = [];
    IReadOnlyList<StoredConnection> stored =
      await connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
    found.AddRange(stored.Where(connection =>
      connection.TensorEngine is not null &&
      kinds.Contains(connection.Endpoint)).Select(connection =>
      new ModelConnection(connection.Id, connection.ProviderId, connection.DisplayName, null)));
    return found.AsReadOnly();
  }

  public async Task<PluginTurnResult> RunTurnAsync(
    InferenceCaller caller,
    string connectionId,
    PluginTurnRequest request,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(caller);
    ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
    ArgumentNullException.ThrowIfNull(request);
    // Messages become context entries whose ids are their positions ("0", "1", …) under a fixed
    // label, so order is kept in the ids. ReturnToolCalls decides whether the session hands tool
    // requests back to the caller or executes them itself.
    LlmAgentSessionOptions options = new()
    {
      ModelId = request.ModelId,
      Instructions = request.Instructions,
      Context = new LlmAgentContext
      {
        Entries = request.Messages.Select((message, i) => new LlmAgentContextEntry(
          i.ToString(CultureInfo.InvariantCulture),
          "plugin-context",
          InferenceMirror.ToLibrary(message))).ToArray()
      },
      Tools = [.. request.Tools.Select(tool => new LlmAgentToolDefinition
      {
        Name = tool.Name,
        Description = tool.Description,
        InputSchema = tool.InputSchema.Clone()
      })],
      ToolHandling = request.ReturnToolCalls
        ? LlmAgentToolHandling.ReturnRequests
        : LlmAgentToolHandling.Execute,
      ExecutionOptions = new LlmAgentExecutionOptions
      {
        ContextPolicy = new LlmAgentContextPolicy
        {
          PreserveSuppliedContext = request.PreserveContext
        }
      }
    };
#pragma warning disable CA2007
    // The await using disposes the session when the method exits. This includes the exit by the
    // missing-completion exception below.
    await using ILlmAgentSession session = await runtime.StartAgentSessionAsync(
      connectionId,
      options,
      cancellationToken).ConfigureAwait(false);
#pragma warning restore CA2007
    // ToolChoice is converted only when the request supplies one; otherwise Optional leaves it
    // unset.
    LlmAgentTurnRequest turnRequest = new()
    {
      ToolChoice = InferenceMirror.Optional(
        request.ToolChoice,
        InferenceMirror.ToLibrary),
      Temperature = request.Temperature,
      MaxOutputTokens = request.MaxOutputTokens
    };
    List<string> assistantParts = [];
    List<PluginToolCall> toolCalls = [];
    Taldenix.Inference.Common.LLM.LlmUsage? runTotals = null;
    string? servedModel = null;
    LlmAgentTurnCompletedEvent? completed = null;
#pragma warning disable CA2007
    await foreach (LlmAgentEvent evt in session
      .RunTurnAsync(turnRequest, cancellationToken)
      .ConfigureAwait(false))
#pragma warning restore CA2007
    {
      switch (evt)
      {
        // Each completed assistant message is kept and joined with newlines at the end, so
        // messages "Hi" and "Done" yield "Hi\nDone".
        case LlmAgentMessageCompletedEvent message:
          assistantParts.Add(message.Text);
          break;
        // Only tool events whose status is "returned" or "failed" are recorded, and other statuses
        // are ignored. A failed call gets the newline-joined text parts of its output as error
        // text, or "" when Output is null. A returned call gets null there.
        case LlmAgentToolEvent { Status: "returned" or "failed" } tool:
          toolCalls.Add(new PluginToolCall(
            tool.ItemId,
            tool.Tool,
            tool.Arguments.GetRawText(),
            tool.Status is "failed"
              ? string.Join('\n', tool.Output?.Parts.OfType<LlmToolOutputText>()
                  .Select(part => part.Text) ?? [])
              : null));
          break;
        // RunTotals is overwritten, so the last usage event wins. The served model keeps the
        // latest non-null ModelId.
        case LlmAgentUsageEvent usage:
          runTotals = usage.RunTotals;
          servedModel = usage.ModelId ?? servedModel;
          break;
        // If several completion events arrive, the last one is used.
        case LlmAgentTurnCompletedEvent done:
          completed = done;
          break;
      }
    }
    // A stream with no completion event is an error rather than a partial result, even if messages
    // or tool calls were collected.
    if (completed is null)
      throw new InvalidOperationException(
        "The conversation ended without a completion event.");
    // The completion reason is passed on as its enum name, and usage totals are mirrored to the
    // SDK only when a usage event was seen.
    return new PluginTurnResult(
      string.Join('\n', assistantParts),
      toolCalls,
      completed.Reason.ToString(),
      completed.Error,
      InferenceMirror.Optional(runTotals, InferenceMirror.ToSdk),
      servedModel);
  }

  public async Task<EmbeddingModelInfo?> GetEmbeddingModelAsync(
    CancellationToken cancellationToken = default)
  {
    // No embedding engine in settings means no model, so null is returned without asking the
    // engine host.
    string? engine = await settings
      .ReadEmbeddingEngineAsync(cancellationToken).ConfigureAwait(false);
    return engine is null
      ? null
      : await engines.DescribeEmbeddingAsync(engine, cancellationToken).ConfigureAwait(false);
  }

  public async Task<EmbeddingVectors> EmbedAsync(
    InferenceCaller caller,
    Taldenix.Agent.Sdk.Inference.EmbeddingRequest request,
    EmbeddingModelInfo expectedModel,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(caller);
    ArgumentNullException.ThrowIfNull(request);
    ArgumentNullException.ThrowIfNull(expectedModel);
    // The library request's model id is replaced by the one from the caller's expected model,
    // whatever the SDK request carried.
    Taldenix.Inference.Common.Embedding.EmbeddingRequest captured =
      InferenceMirror.ToLibrary(request) with
      {
        ModelId = expectedModel.Route.ModelId
      };
    // The current model is read again on each call. An unset engine becomes a NotConfigured error.
    EmbeddingModelInfo current = await GetEmbeddingModelAsync(cancellationToken).ConfigureAwait(false) ??
      throw new EmbeddingUnavailableException(
        EmbeddingUnavailableReason.NotConfigured,
        "No embedding model is chosen.");
    // Both route and fingerprint must match what the caller recorded. Otherwise ModelChanged is
    // thrown before any embedding runs.
    if (current.Route != expectedModel.Route ||
        current.ModelFingerprint != expectedModel.ModelFingerprint)
      throw new EmbeddingUnavailableException(
        EmbeddingUnavailableReason.ModelChanged,
        "The chosen embedding model changed.");
    Taldenix.Inference.Common.Embedding.EmbeddingResult result;
    try
    {
      // The connection comes from the current route, and the boolean argument is true only for
      // Query-kind input.
      result = await engines.EmbedAsync(
        current.Route.ConnectionId,
        captured,
        captured.Kind == Taldenix.Inference.Common.Embedding.EmbeddingInputKind.Query,
        cancellationToken).ConfigureAwait(false);
    }
    catch (Taldenix.Inference.Common.Embedding.EmbeddingInputTooLongException exception)
    {
      // Only each offending input's Index and the token limit carry over into the SDK exception.
      List<int> over = [];
      over.AddRange(exception.Inputs.Select(input => input.Index));
      throw new Taldenix.Agent.Sdk.EmbeddingInputTooLongException(
        over.AsReadOnly(), exception.MaximumInputTokens);
    }
    // The reported token count is the result's input-token usage.
    return new EmbeddingVectors(result.Vectors, result.Dimensions,
      result.ModelFingerprint, result.TruncatedInputs, result.Usage.InputTokens);
  }

  public Task RefreshAccountUsageAsync(
    string connectionId,
    bool afterCurrent = false,
    CancellationToken cancellationToken = default) =>
    accountUsage.RefreshAsync(connectionId, afterCurrent, cancellationToken);

  public Task<IReadOnlyList<ConnectionProviderView>> ListProvidersAsync(
    CancellationToken cancellationToken = default) =>
    drafts.ListProvidersAsync(cancellationToken);

  public Task<IReadOnlyList<string>> ListProviderHomeFoldersAsync(
    CancellationToken cancellationToken = default)
  {
    // The work is synchronous, so cancellation is checked once up front and a completed task is
    // returned.
    cancellationToken.ThrowIfCancellationRequested();
    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    List<string> folders = [];
    // Providers without a HomeFolder are skipped, and the rest are joined to the user profile
    // folder. Path.Combine returns HomeFolder unchanged when it is rooted, so "/opt/p" stays
    // "/opt/p" instead of landing under the profile.
    folders.AddRange(connections.Providers.Where(provider => provider.HomeFolder is not null)
      .Select(provider => Path.Combine(home, provider.HomeFolder!)));
    return Task.FromResult<IReadOnlyList<string>>(folders.AsReadOnly());
  }

  public Task<ConnectionDraftView> OpenDraftAsync(
    string providerId,
    string? connectionId,
    CancellationToken cancellationToken = default) =>
    drafts.OpenAsync(providerId, connectionId, cancellationToken);

  public Task<ConnectionDraftView> SetDraftFieldAsync(
    Guid draftId,
    ConnectionFieldValue value,
    CancellationToken cancellationToken = default) =>
    drafts.SetFieldAsync(draftId, value, cancellationToken);

  public Task<ConnectionDraftView> RunDraftActionAsync(
    Guid draftId,
    string actionId,
    CancellationToken cancellationToken = default) =>
    drafts.RunActionAsync(draftId, actionId, cancellationToken);

  public Task<ConnectionDraftView> ReadDraftAsync(
    Guid draftId,
    CancellationToken cancellationToken = default) =>
    drafts.ReadAsync(draftId, cancellationToken);

  public Task<string> SaveDraftAsync(
    Guid draftId,
    CancellationToken cancellationToken = default) =>
    drafts.SaveAsync(draftId, cancellationToken);

  public Task CloseDraftAsync(
    Guid draftId,
    CancellationToken cancellationToken = default) =>
    drafts.CloseAsync(draftId);

  public Task RemoveConnectionAsync(
    string connectionId,
    CancellationToken cancellationToken = default) =>
    connections.RemoveAsync(connectionId, cancellationToken);
}
