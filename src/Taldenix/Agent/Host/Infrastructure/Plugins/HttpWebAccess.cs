/*
 * Hands out HTTP clients and loopback authorization callbacks behind IWebAccess. Create builds a
 * handler that never follows redirects, uses the proxy and decompresses responses. It loads each
 * client certificate from PKCS#12 bytes into that handler. HttpWebClient then owns the HttpClient
 * and every loaded certificate and disposes them once. Sign-ins shown on another device are
 * refused; otherwise a LoopbackAuthorizationCallback is constructed on the spot.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

public sealed class HttpWebAccess : IWebAccess
{
  public Task<IAuthorizationCallbackLease> CreateAuthorizationCallbackAsync(
    AuthorizationCallbackOptions options,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(options);
    cancellationToken.ThrowIfCancellationRequested();
    // Refusing here means no listener is ever started for such a request.
    if (options.Elsewhere)
      throw new ArgumentException("A sign-in shown on another device needs the host's broker.", nameof(options));
    // The callback is constructed synchronously, so its listener is already bound and RedirectUri
    // is final when the task completes. Constructor errors are thrown by this method rather than
    // returned as a faulted task.
    return Task.FromResult<IAuthorizationCallbackLease>(
      new LoopbackAuthorizationCallback(options, cancellationToken));
  }

  public Task<IWebClient> CreateClientAsync(WebClientOptions? options = null, CancellationToken cancellationToken = default)
  {
    cancellationToken.ThrowIfCancellationRequested();
    return Task.FromResult<IWebClient>(Create(options));
  }

  private static HttpWebClient Create(WebClientOptions? options)
  {
    options ??= new WebClientOptions();
    // InfiniteTimeSpan is itself negative, so it needs this exemption. For example, Zero or -5 s
    // throws, Infinite passes, and null keeps HttpClient's default.
    if (options.Timeout is { } timeout && timeout <= TimeSpan.Zero
      && timeout != System.Threading.Timeout.InfiniteTimeSpan) {
        throw new ArgumentOutOfRangeException(nameof(options), "The client timeout must be positive or infinite.");
      }
    var handler = new HttpClientHandler
    {
      AllowAutoRedirect = false,
      UseCookies = options.UseCookies,
      UseProxy = true,
      AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
    };
    var certificates = new List<X509Certificate2>();
    try {
      foreach (var supplied in options.ClientCertificates ?? []) {
        ArgumentNullException.ThrowIfNull(supplied);
        // The bytes are copied into a local array so the finally can zero that copy whether the
        // load succeeds or throws.
        byte[] bytes = supplied.Pkcs12Bytes.ToArray();
        try {
          var certificate = X509CertificateLoader.LoadPkcs12(bytes, supplied.Password);
          certificates.Add(certificate);
          handler.ClientCertificates.Add(certificate);
        } finally {
          CryptographicOperations.ZeroMemory(bytes);
        }
      }

      var client = new HttpClient(handler, disposeHandler: true);
      if (options.Timeout is { } clientTimeout)
        client.Timeout = clientTimeout;
      client.DefaultRequestHeaders.UserAgent.ParseAdd("Agent-DS");
      return new HttpWebClient(client, certificates);
    } catch {
      handler.Dispose();
      foreach (var certificate in certificates)
        certificate.Dispose();
      throw;
    }
  }

  private sealed class HttpWebClient : IWebClient, IAsyncDisposable
  {
    private readonly HttpClient client;
    private readonly IReadOnlyList<X509Certificate2> certificates;
    /// <summary>
    /// Stays 0 until DisposeAsync swaps in 1; the Interlocked exchange lets only the first of
    /// concurrent disposals release resources.
    /// </summary>
    private int disposed;

    public HttpWebClient(HttpClient client, IReadOnlyList<X509Certificate2> certificates) {
        this.client = client; this.certificates = certificates;
      }

    /// <summary>
    /// Defaults to ResponseHeadersRead, so the body may still be streaming when the task completes.
    /// Calls after disposal throw ObjectDisposedException.
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(
      HttpRequestMessage request,
      HttpCompletionOption completionOption = HttpCompletionOption.ResponseHeadersRead,
      CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        return client.SendAsync(request, completionOption, cancellationToken);
      }

    public ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref disposed, 1) == 0) {
          client.Dispose();
          foreach (var certificate in certificates)
            certificate.Dispose();
        }
        return ValueTask.CompletedTask;
      }
  }
}
