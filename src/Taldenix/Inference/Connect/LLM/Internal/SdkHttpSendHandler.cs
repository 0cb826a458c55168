namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Terminal handler that resolves logical send into body handoff.
/// Remains the logical-operation lifetime observer until a successful body lease
/// is created, after which response disposal and send-body cleanup satisfy stop.
/// Forwards synchronous and asynchronous sends through the generation's compiled
/// <see cref="HttpMessageInvoker"/>.
/// </summary>
internal sealed class SdkHttpSendHandler : HttpMessageHandler
{
    private readonly SdkHttpGenerationPool _owner;
    private readonly SdkHttpPipelineEntry _entry;

    /// <summary>
    /// Create a terminal send handler bound to one generation.
    /// </summary>
    /// <param name="owner">Owning generation pool.</param>
    /// <param name="entry">Pipeline entry the terminal send handler operates
    /// against.</param>
    public SdkHttpSendHandler(SdkHttpGenerationPool owner, SdkHttpPipelineEntry entry)
    {
        _owner = owner;
        _entry = entry;
    }

    /// <inheritdoc />
    protected override HttpResponseMessage Send(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Each send holds the generation and the lifetime until the response body lease takes over
        // both.
        var operation = _owner.EnterSend(_entry, cancellationToken);
        // Set only when ownership moved to the response content; otherwise finally releases here.
        bool transferred = false;
        try
        {
            var response = _entry.Invoker!.Send(request, operation.Token);
            return Transfer(response, operation, ref transferred);
        }
        finally { if (!transferred) _owner.ReleaseUse(_entry, operation); }
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var operation = _owner.EnterSend(_entry, cancellationToken);
        bool transferred = false;
        try
        {
            var response = await _entry.Invoker!.SendAsync(request, operation.Token).ConfigureAwait(false);
            return Transfer(response, operation, ref transferred);
        }
        finally { if (!transferred) _owner.ReleaseUse(_entry, operation); }
    }

    private HttpResponseMessage Transfer(HttpResponseMessage response,
        LlmOperationLifetime.Lease operation, ref bool transferred)
    {
        try
        {
            // Fencing after the send keeps a response from escaping into a pool that has begun
            // retiring.
            _owner.Fence(operation.Token);
            response.Content = new SdkHttpResponseLease(_owner, _entry,
                response.Content, operation);
            transferred = true;
            return response;
        }
        catch (Exception failure)
        {
            try { response.Dispose(); }
            catch (Exception cleanupFailure)
            {
                // A response that cannot be disposed may hold transport resources, so it is
                // recorded and the generation is not disposed under it.
                _owner.RecordFailure(_entry, response, cleanupFailure);
                throw new AggregateException(failure, cleanupFailure);
            }
            throw;
        }
    }
}
