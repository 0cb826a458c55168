using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAwsCredentials
{
   public string? Region { get; init; }
   public string? Profile { get; init; }
   public string? AccessKeyId { get; init; }
   public string? SecretAccessKey { get; init; }
   public string? SessionToken { get; init; }
}

/// <summary>
/// Describes authored embedding inputs.
/// </summary>
public sealed record LlmEmbeddingRequest
{
   /// <summary>Gets the provider deployment or model identity requested for embedding.</summary>
   public required string ModelId { get; init; }
   /// <summary>Gets the authored immutable inputs to embed in a caller-selected order.</summary>
   public required IReadOnlyList<EmbeddingInput> Inputs { get; init; }
   /// <summary>Gets the optional Matryoshka output width supported by the provider and model.</summary>
   public int? Dimensions { get; init; }
   /// <summary>Gets the provider-facing text or media input representation selected by the caller.</summary>
   public EmbeddingInputKind Kind { get; init; } = EmbeddingInputKind.Document;
   /// <summary>Gets the optional provider instruction or task hint propagated with each text input.</summary>
   public string? Instruction { get; init; }
   /// <summary>Gets a value requesting provider truncation to the model's maximum input length.</summary>
   public bool Truncate { get; init; }
   /// <summary>Gets exact provider-native JSON overrides merged into the selected request body.</summary>
   public IReadOnlyDictionary<string, JsonElement> ProviderOptions { get; init; }
      = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
}

public sealed record LlmEmbeddingUsage(int? InputTokens, int? TotalTokens);
public sealed record LlmEmbeddingResult
{
   public required IReadOnlyList<float[]> Vectors { get; init; }
   public LlmEmbeddingUsage? Usage { get; init; }
   public string? ModelId { get; init; }
   public string? ModelFingerprint { get; init; }
   public IReadOnlyList<int> TruncatedInputs { get; init; } = [];
   public required LlmProviderDiagnostics Diagnostics { get; init; }
}

/// <summary>Resolves one configured connection for an isolated embedding request.</summary>
/// <param name="connections">Selects the configured connection and its own provider.</param>
/// <param name="clients">Executes only registered embedding transports.</param>
/// <param name="authenticators">Resolves generic managed authentication immediately before each request.</param>
/// <param name="connectionAccess">Shares or owns the generic renewal coordinator.</param>
/// <remarks>
/// Shares a caller-supplied credential/refresh coordinator or creates a private
/// isolated one. Dispose rejects new work and retires active operations and recorded
/// cleanup alongside an owned coordinator; when more than one fault occurs, DisposeAsync
/// reports their aggregate and clears state once retirement completes.
/// </remarks>
public sealed class LlmEmbeddingProviderService(
   ILlmConnectionSource connections,
   IEnumerable<ILlmEmbeddingClient> clients,
   IEnumerable<ILlmAuthenticator>? authenticators = null,
   LlmConnectionAccess? connectionAccess = null) : IDisposable, IAsyncDisposable
{
   private ILlmConnectionSource? _connections = connections
      ?? throw new ArgumentNullException(nameof(connections));
   private readonly List<ILlmEmbeddingClient> _clients
      = (clients ?? throw new ArgumentNullException(nameof(clients))).ToList();
   private ILlmConnectionSource Connections
      => _connections ?? throw new ObjectDisposedException(nameof(LlmEmbeddingProviderService));
   /// <summary>
   /// A shared coordinator must be bound to this same connection source, otherwise refreshed
   /// credentials could belong to a different configuration.
   /// </summary>
   private LlmConnectionAccess? _connectionAccess = connectionAccess is not null &&
      !connectionAccess.UsesSource(connections)
      ? throw new ArgumentException("Credential access must use the facade's connection source.", nameof(connectionAccess))
      : connectionAccess ?? new LlmConnectionAccess(
         connections, authenticators ?? [], null);
   private LlmConnectionAccess ConnectionAccess
      => _connectionAccess ?? throw new ObjectDisposedException(nameof(LlmEmbeddingProviderService));
   /// <summary>
   /// Only a coordinator created here is disposed during retirement; a caller-supplied one stays
   /// alive for its other users.
   /// </summary>
   private readonly bool _ownsConnectionAccess = connectionAccess is null;
   private readonly LlmCleanupOutcomes _cleanupOutcomes = new();
   private readonly LlmOperationLifetime _lifetime = new();
   private readonly Lock _disposeGate = new();
   private Task? _disposal;

   public async Task<LlmEmbeddingResult> EmbedAsync(
      string? connectionId, LlmEmbeddingRequest request,
      CancellationToken cancellationToken = default)
   {
      using LlmOperationLifetime.Lease operation = _lifetime.Enter(cancellationToken);
      // From here the token is the lease's token rather than the caller's, so every later check
      // and call also stops when the instance retires.
      cancellationToken = operation.Token;
      try
      {
         // Working on a snapshot keeps later changes to the caller's request from affecting
         // validation or the provider call.
         request = EmbeddingRequestData.Snapshot(request);
         ThrowIfRequestCanceled(cancellationToken);
         // An empty list, whitespace-only text, media with no data, or an unknown input type
         // rejects the whole request before any connection is resolved.
         if (request.Inputs.Count == 0 || request.Inputs.Any(static input => input switch
         {
            TextEmbeddingInput text => string.IsNullOrWhiteSpace(text.Text),
            MediaEmbeddingInput media => media.Media is null || media.Media.Data.IsEmpty,
            _ => true
         }))
         {
            throw new ArgumentException(
               "At least one non-empty embedding input is required.", nameof(request));
         }
         LlmConnection connection = await ResolveAsync(connectionId, cancellationToken)
            .ConfigureAwait(false);
         // Exactly one registered client must support the transport; SingleOrDefault throws if
         // several match, and none matching raises NotSupportedException.
         ILlmEmbeddingClient client = ClientFor(connection.Transport);
         ThrowIfRequestCanceled(cancellationToken);
         client.ValidateRequest(connection, request);
         ThrowIfRequestCanceled(cancellationToken);
         // Refresh happens immediately before each call, and the refreshed connection is validated
         // again because credentials or settings may have changed.
         connection = await ConnectionAccess.RefreshAsync(
            connectionId, connection,
            current => client.ValidateRequest(current, request),
            () => ThrowIfRequestCanceled(cancellationToken),
            cancellationToken).ConfigureAwait(false);
         ThrowIfRequestCanceled(cancellationToken);
         LlmEmbeddingResult result = await client.EmbedAsync(
            connection, request, cancellationToken).ConfigureAwait(false);
         // A result that arrives after cancellation or retirement is discarded rather than
         // returned.
         ThrowIfRequestCanceled(cancellationToken);
         return result;
      }
      catch (Exception exception)
      {
         // Every failure, cancellation included, is recorded so retirement can release the
         // matching cleanup; the original exception is rethrown unchanged.
         _cleanupOutcomes.Record(exception);
         throw;
      }
   }

   private async Task<LlmConnection> ResolveAsync(string? connectionId, CancellationToken token)
   {
      var connection = await LlmConnectionResolver.ResolveAsync(
         Connections, connectionId, token)
         .ConfigureAwait(false);
      ThrowIfRequestCanceled(token);
      RuntimeInputAdmission.Validate(connection);
      var snapshot = EmbeddingRequestData.Snapshot(connection);
      ThrowIfRequestCanceled(token);
      return snapshot;
   }

   private ILlmEmbeddingClient ClientFor(LlmTransport transport) =>
      _clients.SingleOrDefault(value => value.Supports(transport))
      ?? throw new NotSupportedException(
         $"The configured {transport} provider does not support embeddings in this client.");

   /// <summary>
   /// Requires both caller cancellation and the live instance lifetime. A signal
   /// raised between validation and provider/credential admission must still stop
   /// new admission so caller-owned local execution cannot outlive retirement.
   /// </summary>
   private void ThrowIfRequestCanceled(CancellationToken token)
   {
      token.ThrowIfCancellationRequested();
      try { _lifetime.ThrowIfStopping(); }
      catch (ObjectDisposedException shutdown)
      {
         // Retirement appears to callers as cancellation carrying the request token, with the
         // disposal exception kept as the inner cause.
         throw new OperationCanceledException(
            "Embedding request was canceled by retirement.", shutdown, token);
      }
   }

   public ValueTask DisposeAsync()
   {
      // The lock makes concurrent or repeated DisposeAsync and Dispose calls share the single
      // retirement task, so retirement starts at most once and every caller observes the same
      // outcome.
      lock (_disposeGate)
         return new ValueTask(_disposal ??= RetireAsync());
   }

   private async Task RetireAsync()
   {
      // Lifetime retirement and coordinator disposal run concurrently, and both are awaited before
      // state is cleared.
      Task lifetime = _lifetime.RetireAsync(_cleanupOutcomes.ReleaseAsync);
      Task credentialWork = _ownsConnectionAccess
         ? ConnectionAccess.DisposeAsync().AsTask() : Task.CompletedTask;
      Task retirement = Task.WhenAll(lifetime, credentialWork);
      try { await retirement.ConfigureAwait(false); }
      catch when (retirement.Exception is { InnerExceptions.Count: > 1 } disposalFaults)
      {
         // Multiple faults are rethrown as the aggregate so none is lost; a single fault
         // propagates unwrapped through the await.
         throw disposalFaults;
      }
      finally
      {
         _clients.Clear();
         _connections = null;
         _connectionAccess = null;
      }
   }
   /// <summary>
   /// Blocks on the shared asynchronous retirement, so synchronous disposal faults exactly as
   /// DisposeAsync does.
   /// </summary>
   public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
