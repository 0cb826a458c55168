// Stand-in for the organisation's OAuth broker server (a sign-in service that can't be had here).
// It listens on 127.0.0.1 and answers the `{broker}/oauth/v1/` calls BrokerClient makes, in the
// client's JSON shapes, so the client's code runs: it lists no identity or plugin providers,
// refuses every sign-in, device approval and refresh, and treats every bearer as unknown.
// Nothing is ever granted, so no session, account or key can come out of it.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Taldenix.OAuthBroker.StandIn;

public sealed class BrokerStandIn : IAsyncDisposable
{
    private const string Prefix = "/oauth/v1/";
    private readonly HttpListener listener = new();
    private readonly Task serving;

    private BrokerStandIn(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Url = new Uri($"http://127.0.0.1:{port}/");
        serving = Task.Run(ServeAsync);
    }

    /// <summary>The broker URL to put in the broker setting.</summary>
    public Uri Url { get; }

    /// <summary>Starts the stand-in on <paramref name="port"/>, or on a free port when it is 0.</summary>
    public static BrokerStandIn Start(int port = 0)
    {
        if (port != 0)
        {
            return new BrokerStandIn(port);
        }

        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new BrokerStandIn(free);
    }

    public async ValueTask DisposeAsync()
    {
        // Close alone: after Stop, Close looks the endpoint up again and may try to bind the port anew.
        // Closing also closes the connections left open, whose streams may already be gone.
        try { listener.Close(); }
        catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or IOException) { }
        try { await serving.ConfigureAwait(false); }
        catch (HttpListenerException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

            try { Answer(context); }
            catch (Exception error) when (error is HttpListenerException or IOException) { }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (!path.StartsWith(Prefix, StringComparison.Ordinal))
        {
            Reply(context, 404, Error("not_found", "No such broker endpoint."));
            return;
        }

        var route = path[Prefix.Length..];
        var bearer = request.Headers["Authorization"];
        var (status, body) = (request.HttpMethod, route) switch
        {
            ("GET", "auth/providers") => (200, (object)new { brokerInstanceId = "stand-in", providers = Array.Empty<object>() }),
            ("GET", "providers") => (200, new { providers = Array.Empty<object>() }),
            ("POST", "auth/signout") => (204, null),
            ("POST", "auth/sessions" or "auth/native") => (400, Error("unknown_provider", "This broker has no identity provider; sign-in is refused.")),
            ("POST", "auth/device") => (403, Error("identity_rejected", "This broker refuses every sign-in.")),
            ("POST", "auth/token" or "auth/device/token") => (400, Error("invalid_handoff", "This broker issued no sign-in to redeem.")),
            ("POST", "auth/refresh") => (401, Error("broker_signin_required", "This broker holds no session to refresh.")),
            _ when bearer is null => (401, Error("broker_signin_required", "Sign in to the broker first.")),
            _ => (401, Error("broker_signin_required", "The broker does not know this session.")),
        };
        Reply(context, status, body);
    }

    private static object Error(string error, string message) => new { error, message };

    private static void Reply(HttpListenerContext context, int status, object? body)
    {
        var response = context.Response;
        response.StatusCode = status;
        if (body is not null)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }

        response.Close();
    }
}
