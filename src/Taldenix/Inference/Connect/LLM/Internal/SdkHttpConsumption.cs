using System.Net.Http.Json;
using System.Text.Json.Serialization.Metadata;
using System.Net.Http;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The surface through which every SDK read of a captured response body outside the evidence
/// package crosses, replay-proof and bounded. Ambient SDK implementations read the factory-lent
/// clients directly, so an implicit read over one falls back to the response's own fence — the
/// background stream's call, or the pool's default window on any other response, whose expiry
/// would break that fallback's consumers. These verbs read under the operation's single fence
/// when the client is a response lease, and leave other clients untouched.
/// </summary>
internal static class SdkHttpConsumption
{
  /// <summary>
  /// Only leased clients carry a generation owner. Any other client gets an operation with no
  /// lease, whose token is just the caller's.
  /// </summary>
  internal static Operation Enter(HttpClient client, CancellationToken token) =>
      Enter((client as SdkHttpClientLease)?.GenerationOwner, token);

  internal static Operation Enter(IHttpClientFactory factory, CancellationToken token) =>
      Enter(factory as SdkHttpGenerationPool, token);

  private static Operation Enter(SdkHttpGenerationPool? owner, CancellationToken token) =>
      new(owner, owner?.EnterConsumption(token), token);

  /// <summary>
  /// Consumption whose fence outlives the trust a body publishes to — the leased request's main
  /// call returns before an implicit read over its capture completes, so the read belongs to the
  /// generation's consumption operation, never to the lease that began it.
  /// </summary>
  internal sealed class Operation(
      SdkHttpGenerationPool? owner,
      LlmOperationLifetime.Lease? lease,
      CancellationToken caller) : IDisposable
  {
    /// <summary>
    /// Once a consumption lease exists, its token wins over the caller's, so every read in the
    /// operation shares one fence.
    /// </summary>
    internal CancellationToken Token => lease?.Token ?? caller;

    internal void Fence()
    {
      // Cancellation is checked before the owner fence, so a cancelled operation throws without
      // consulting the pool.
      Token.ThrowIfCancellationRequested();

      if (lease is not null)
      {
        // owner is non-null whenever lease is, because the lease comes only from
        // owner.EnterConsumption.
        owner!.Fence(Token);
      }
    }

    internal T Publish<T>(T value)
    {
      Fence();
      return value;
    }

    /// <summary>
    /// Disposing ends only the consumption lease. The pool and the caller's token are left as they
    /// are.
    /// </summary>
    public void Dispose() => lease?.Dispose();
  }

  internal static async Task<string> ReadAsStringAsync(
      HttpContent content,
      CancellationToken token = default)
  {
    // Content that is not a response lease gets no operation. The read then uses the caller's
    // token, and the fence calls do nothing.
    using var operation = (content as SdkHttpResponseLease)?.Enter(token);
    var value = await content.ReadAsStringAsync(operation?.Token ?? token).ConfigureAwait(false);
    // The fence runs after the read finishes and before the value is returned, so a body read
    // after its fence lapsed is never handed back.
    return Publish(content, value, operation?.Token ?? token);
  }

  internal static async Task<byte[]> ReadAsByteArrayAsync(
      HttpContent content,
      CancellationToken token = default)
  {
    using var operation = (content as SdkHttpResponseLease)?.Enter(token);
    var value = await content.ReadAsByteArrayAsync(operation?.Token ?? token).ConfigureAwait(false);
    return Publish(content, value, operation?.Token ?? token);
  }

  internal static async Task<T?> ReadFromJsonAsync<T>(
      HttpContent content,
      JsonTypeInfo<T> metadata,
      CancellationToken token = default)
  {
    using var operation = (content as SdkHttpResponseLease)?.Enter(token);
    var value = await content.ReadFromJsonAsync(metadata, operation?.Token ?? token).ConfigureAwait(false);
    return Publish(content, value, operation?.Token ?? token);
  }

  internal static async Task CopyToAsync(
      HttpContent content,
      Stream destination,
      CancellationToken token = default)
  {
    using var operation = (content as SdkHttpResponseLease)?.Enter(token);
    await content.CopyToAsync(destination, operation?.Token ?? token).ConfigureAwait(false);
    Fence(content, operation?.Token ?? token);
  }

  internal static async Task<Stream> ReadAsStreamAsync(
      HttpContent content,
      CancellationToken token = default)
  {
    using var operation = (content as SdkHttpResponseLease)?.Enter(token);
    var value = await content.ReadAsStreamAsync(operation?.Token ?? token).ConfigureAwait(false);
    Fence(content, operation?.Token ?? token);
    // A lease's stream is wrapped once so later reads stay under the lease. A stream that is
    // already wrapped is returned as it is, so it is never wrapped twice.
    return content is SdkHttpResponseLease lease && value is not SdkHttpBodyStream
      ? new SdkHttpBodyStream(lease, value)
      : value;
  }

  internal static void Fence(HttpContent content, CancellationToken token) =>
      (content as SdkHttpResponseLease)?.Fence(token);

  internal static T Publish<T>(HttpContent content, T value, CancellationToken token)
  {
    Fence(content, token);
    return value;
  }
}
