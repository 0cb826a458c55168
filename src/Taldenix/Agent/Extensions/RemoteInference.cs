/*
 * Gives an extension its inference access through the connection it was given. Only RunTurnAsync
 * makes a call; the three embedding members fail before anything reaches the connection.
 */
using Taldenix.Agent.Extensions.Protocol;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using StreamJsonRpc;

namespace Taldenix.Agent.Extensions;

/// <summary>
/// The host-side method table for IPluginInference. RunTurnAsync is sent to the host
/// over the same JsonRpc connection. Embedding is in-process only: every embedding
/// member throws NotSupportedException unconditionally, never touching the wire.
/// </summary>
internal sealed class RemoteInference : IPluginInference
{
    private JsonRpc connection;
    private const string NoEmbeddings = "Out-of-process extensions cannot embed text; only in-process plugins can.";

    public RemoteInference(JsonRpc connection)
    {
        this.connection = connection;
    }

    /// <summary>
    /// The method is not async, so the exception is thrown at the call itself, not when a returned
    /// task is awaited. The same holds for the two members below.
    /// </summary>
    public Task<EmbeddingModelInfo?> GetEmbeddingModelAsync(CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Out-of-process extensions cannot embed text; only in-process plugins can.");
    }

    public Task<EmbeddingVectors?> EmbedAsync(EmbeddingRequest request, EmbeddingModelInfo expectedModel, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Out-of-process extensions cannot embed text; only in-process plugins can.");
    }

    public ValueTask<IPluginRegistration> SubscribeEmbeddingModelChangedAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Out-of-process extensions cannot embed text; only in-process plugins can.");
    }

    public Task<PluginTurnResult> RunTurnAsync(string? connectionId, PluginTurnRequest request, CancellationToken cancellationToken = default)
    {
        // A null request is rejected here, before anything is sent.
        ArgumentNullException.ThrowIfNull(request);
        // The connection id may be null and is sent as is inside CompleteParams. The wire method
        // is named "inference/complete", not after this member.
        return RemoteCalls.InvokeAsync<PluginTurnResult>(connection, "inference/complete", new CompleteParams(connectionId, request), cancellationToken);
    }
}
