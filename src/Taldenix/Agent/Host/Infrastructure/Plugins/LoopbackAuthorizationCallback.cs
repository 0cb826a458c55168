/*
 * Receives one authorization redirect on a loopback TCP port. The constructor validates the
 * options, starts the listener, arms a deadline and launches ReceiveAsync; a continuation mirrors
 * that task's outcome into completion, which WaitAsync exposes. ReceiveAsync accepts connections
 * one at a time, reads a request header, and asks Validate to check it. It answers 400 or 200 and
 * returns the first valid result. DisposeAsync cancels the lifetime, waits for the loop to end,
 * then stops the listener.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

internal sealed class LoopbackAuthorizationCallback : IAuthorizationCallbackLease, IAsyncDisposable
{
  private readonly TcpListener listener;
  private readonly TaskCompletionSource<AuthorizationCallbackResult> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private readonly CancellationTokenSource lifetime;
  private readonly Task receive;
  private int disposed;

  internal LoopbackAuthorizationCallback(AuthorizationCallbackOptions options, CancellationToken cancellationToken) {
    if (options.Elsewhere)
      throw new ArgumentException("A login page shown on another device has no loopback callback.", nameof(options));
    // Validate later compares the request's AbsolutePath to this exact string. For example,
    // "/callback" is accepted, while "/cb?x=1", "//host" and "/a%20b" are rejected.
    if (string.IsNullOrWhiteSpace(options.Path) || !options.Path.StartsWith('/') || options.Path.Contains('?') || options.Path.Contains('#') || options.Path.Contains('%') || options.Path.Any(char.IsWhiteSpace) || options.Path.StartsWith("//", StringComparison.Ordinal))
      throw new ArgumentException("The callback path must be an absolute URL path.", nameof(options));
    ArgumentException.ThrowIfNullOrWhiteSpace(options.ExpectedState);
    // A null RequiredPort passes 0, letting the OS choose a free port. Deadline must be above zero
    // and at most 30 minutes.
    if (options.RequiredPort is < 1 or > 65535 || options.Deadline <= TimeSpan.Zero || options.Deadline > TimeSpan.FromMinutes(30))
      throw new ArgumentOutOfRangeException(nameof(options));
    var address = options.UseIPv6 ? IPAddress.IPv6Loopback : IPAddress.Loopback;
    listener = new TcpListener(address, options.RequiredPort ?? 0);
    listener.Start(8);
    lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    // Lifetime ends at the deadline or when the caller's token cancels, and either one ends the
    // accept loop.
    lifetime.CancelAfter(options.Deadline);
    // The port is read only after Start, so an OS-chosen port is known here; the host literal
    // matches the address family being listened on.
    var port = ((IPEndPoint)listener.LocalEndpoint).Port;
    RedirectUri = new UriBuilder("http", options.UseIPv6 ? "[::1]" : "127.0.0.1", port, options.Path).Uri;
    State = options.ExpectedState;
    // Any cancellation, including the deadline, becomes a canceled completion, and other failures
    // keep their inner exceptions. RunContinuationsAsynchronously keeps WaitAsync callers from
    // running inline on this continuation.
    receive = ReceiveAsync(options).ContinueWith(static (received, state) => {
      var source = (TaskCompletionSource<AuthorizationCallbackResult>)state!;
      if (received.IsCompletedSuccessfully) source.TrySetResult(received.Result);
      else if (received.IsCanceled || received.Exception?.InnerException is OperationCanceledException)
        source.TrySetCanceled(); else source.TrySetException(received.Exception!.InnerExceptions);
    }, completion, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
  }

  public Uri RedirectUri { get; }
  public string State { get; }
  /// <summary>
  /// This token ends only the caller's wait; the listener keeps running until the deadline or
  /// disposal.
  /// </summary>
  public Task<AuthorizationCallbackResult> WaitAsync(CancellationToken cancellationToken = default)
    => completion.Task.WaitAsync(cancellationToken);

  private async Task<AuthorizationCallbackResult> ReceiveAsync(AuthorizationCallbackOptions options)
  {
    try {
      // Every accepted connection uses one of 64 attempts, whether it is valid, invalid, slow or
      // broken; after 64 the task faults.
      for (int attempt = 0; attempt < 64; attempt++) {
        using var client = await listener.AcceptTcpClientAsync(lifetime.Token).ConfigureAwait(false);
        using var stream = client.GetStream();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Each connection gets 2 seconds to send its header and receive the reply. A timeout while
        // the lifetime is still live is swallowed, and the next connection is accepted.
        request.CancelAfter(TimeSpan.FromSeconds(2));
        try {
          var bytes = new byte[8192];
          int count = 0;
          while (count < bytes.Length) {
            // Reading one byte at a time lets the loop stop at the checked four-byte ending
            // without consuming anything after it. A header longer than 8192 bytes fills the
            // buffer and is rejected by Validate.
            int read = await stream.ReadAsync(bytes.AsMemory(count, 1), request.Token).ConfigureAwait(false);
            if (read == 0) break;
            count += read;
            if (count >= 4 && bytes[count - 4] == 13 && bytes[count - 3] == 10 && bytes[count - 2] == 13 && bytes[count - 1] == 10) break;
          }
          var header = Encoding.ASCII.GetString(bytes, 0, count);
          var result = Validate(header, options);
          var body = result is null ? "Invalid callback." : "Authorization received. You may close this window.";
          // Content-Length uses the character count, which equals the byte count because the body
          // is ASCII.
          var response = Encoding.ASCII.GetBytes($"HTTP/1.1 {(result is null ? "400 Bad Request" : "200 OK")}\r\nContent-Type: text/plain\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: {body.Length}\r\n\r\n{body}");
          await stream.WriteAsync(response, request.Token).ConfigureAwait(false);
          if (result is not null) return result;
        } catch (OperationCanceledException) when (!lifetime.IsCancellationRequested) {
        } catch (IOException) {
        }
      }
      throw new InvalidOperationException("The callback request limit was reached.");
    } finally {
      // Runs on every exit, so the port is released once a result, the limit or cancellation ends
      // the loop.
      listener.Stop();
    }
  }

  private AuthorizationCallbackResult? Validate(string header, AuthorizationCallbackOptions options)
  {
    if (!header.EndsWith("\r\n\r\n", StringComparison.Ordinal)) return null;
    var lines = header.Split("\r\n");
    var request = lines[0].Split(' ');
    // The request line must be exactly three parts, GET, the target and HTTP/1.1, with a single
    // leading slash. The target, resolved against RedirectUri, must keep the same authority and
    // exact path and carry no fragment.
    if (request.Length != 3 || request[0] != "GET" || request[2] != "HTTP/1.1" || !request[1].StartsWith('/') || request[1].StartsWith("//", StringComparison.Ordinal)
      || !Uri.TryCreate(RedirectUri, request[1], out var target) || target.AbsolutePath != options.Path
      || target.Authority != RedirectUri.Authority || target.Fragment.Length != 0) return null;
    var hosts = lines.Where(line => line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).ToArray();
    if (hosts.Length != 1 || !string.Equals(hosts[0][5..].Trim(), RedirectUri.Authority, StringComparison.OrdinalIgnoreCase)) return null;
    var values = new Dictionary<string, string>(StringComparer.Ordinal);
    // Every pair needs an '=', and '+' becomes a space only in values. A repeated key, such as two
    // "state" entries, rejects the whole request.
    foreach (var pair in target.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
      var parts = pair.Split('=', 2);
      if (parts.Length != 2 || !values.TryAdd(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1].Replace('+', ' ')))) return null;
    }
    // The state comparison takes the same time wherever the byte sequences differ.
    if (!values.TryGetValue("state", out var state) || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(options.ExpectedState))) return null;
    values.TryGetValue("iss", out var issuer);
    // Issuer is checked only when ExpectedIssuer is set, and then a missing iss fails as well.
    if (options.ExpectedIssuer is not null && issuer != options.ExpectedIssuer) return null;
    values.TryGetValue("code", out var code);
    values.TryGetValue("error", out var error);
    // Exactly one of code and error must be non-blank; both present, or neither, gives a 400
    // reply.
    if (string.IsNullOrWhiteSpace(code) == string.IsNullOrWhiteSpace(error)) return null;
    return new AuthorizationCallbackResult(code, error, issuer);
  }

  public async ValueTask DisposeAsync()
  {
    // Only the first call proceeds. Awaiting receive lets the loop finish after cancellation, and
    // completion is then canceled if it never got a result.
    if (Interlocked.Exchange(ref disposed, 1) != 0) return;
    await lifetime.CancelAsync().ConfigureAwait(false);
    try { await receive.ConfigureAwait(false);
    } finally { completion.TrySetCanceled(); listener.Stop(); lifetime.Dispose(); }
  }
}
