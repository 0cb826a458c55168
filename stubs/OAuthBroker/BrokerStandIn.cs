// Stand-in for the organisation's OAuth broker server (a sign-in service that can't be had here).
// It listens on 127.0.0.1 and answers the `{broker}/oauth/v1/` calls BrokerClient makes, in the
// client's JSON shapes, so the client's code runs. It lists no identity or plugin providers, so
// browser sign-ins are refused; the device sign-in works, and the stand-in's operator is the device
// that approves it: each line typed into the stand-in's standard input that is a user code it issued
// approves that code (Approve), as does `auth/device/approve` from a session it granted. The approved
// account is the operator's (id and label: the operator's user name), active and no administrator.
// `auth/device/token` then grants a broker session and a refresh token; `auth/me`, `auth/refresh` and
// `auth/signout` answer for what it granted. Everything else (keys, provider grants, administration)
// is refused. State lives in memory only, so a restarted stand-in knows no session.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Taldenix.OAuthBroker.StandIn;

public sealed class BrokerStandIn : IAsyncDisposable
{
    private const string Prefix = "/oauth/v1/";
    private const int DeviceLifetime = 900;
    private const int SessionLifetime = 3600;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string Account = Environment.UserName;
    private readonly object gate = new();
    private readonly Dictionary<string, Device> devices = new();
    private readonly Dictionary<string, string> grants = new(); // refresh token → application id
    private readonly Dictionary<string, SessionRecord> sessions = new();
    private readonly HttpListener listener = new();
    private readonly Task serving;

    private BrokerStandIn(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}{Prefix}");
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

    /// <summary>The account of the broker session <paramref name="brokerSession"/> it granted and still holds, or null.</summary>
    public string? AccountOf(string brokerSession)
    {
        lock (gate)
        {
            return sessions.TryGetValue(brokerSession, out var held) && held.Expires > DateTimeOffset.UtcNow ? Account : null;
        }
    }

    /// <summary>Approves the pending device sign-in whose user code is <paramref name="userCode"/>; its device label, or null.</summary>
    public string? Approve(string userCode)
    {
        lock (gate)
        {
            var found = devices.FirstOrDefault(pair => string.Equals(pair.Value.UserCode, userCode.Trim(), StringComparison.OrdinalIgnoreCase));
            if (found.Value is not { } device || device.Expires < DateTimeOffset.UtcNow)
            {
                return null;
            }

            devices[found.Key] = device with { Approved = true };
            return device.Label;
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (!path.StartsWith(Prefix, StringComparison.Ordinal))
        {
            Reply(context, 404, Error("not_found", "No such broker endpoint."));
            return;
        }

        var route = path[Prefix.Length..];
        var bearer = request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
        Body? body;
        try { body = request.HasEntityBody ? JsonSerializer.Deserialize<Body>(request.InputStream, Json) : null; }
        catch (JsonException)
        {
            Reply(context, 400, Error("invalid_request", "The body is not JSON."));
            return;
        }

        int status;
        object? reply;
        lock (gate)
        {
            var known = bearer is not null && sessions.TryGetValue(bearer, out var held) && held.Expires > DateTimeOffset.UtcNow
                ? held : null;
            (status, reply) = (request.HttpMethod, route) switch
            {
                ("GET", "auth/providers") => (200, (object?)new { brokerInstanceId = "stand-in", providers = Array.Empty<object>() }),
                ("GET", "providers") => (200, new { providers = Array.Empty<object>() }),
                ("POST", "auth/signout") => SignOut(body?.RefreshToken),
                ("POST", "auth/sessions" or "auth/native") => (400, Error("unknown_provider", "This broker has no identity provider; sign-in is refused.")),
                ("POST", "auth/device") => StartDevice(body),
                ("POST", "auth/device/token") => RedeemDevice(body?.DeviceCode),
                ("POST", "auth/token") => (400, Error("invalid_handoff", "This broker issued no sign-in to redeem.")),
                ("POST", "auth/refresh") => body?.RefreshToken is { } token && grants.ContainsKey(token)
                    ? (200, Grant(token, refreshToken: null))
                    : (401, Error("broker_signin_required", "This broker holds no session to refresh.")),
                _ when bearer is null => (401, Error("broker_signin_required", "Sign in to the broker first.")),
                _ when known is null => (401, Error("broker_signin_required", "The broker does not know this session.")),
                ("GET", "auth/me") => (200, new
                {
                    brokerInstanceId = "stand-in", accountId = Account, applicationId = grants[known.RefreshToken],
                    status = "active", roles = Array.Empty<string>(), expiresAt = known.Expires, label = Account,
                }),
                ("POST", "auth/device/approve") => Approve(body?.UserCode ?? "") is { } label
                    ? (200, new { label })
                    : (404, Error("not_found", "No pending sign-in has this code.")),
                _ => (403, Error("forbidden", "This broker grants sign-ins only.")),
            };
        }

        Reply(context, status, reply);
    }

    private (int, object?) StartDevice(Body? body)
    {
        var deviceCode = Token();
        var userCode = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8).Insert(4, "-");
        devices[deviceCode] = new Device(userCode, body?.ApplicationId ?? "", body?.Label ?? "", DateTimeOffset.UtcNow.AddSeconds(DeviceLifetime), false);
        return (200, new { deviceCode, userCode, expiresIn = DeviceLifetime, interval = 1 });
    }

    private (int, object?) RedeemDevice(string? deviceCode)
    {
        if (deviceCode is null || !devices.TryGetValue(deviceCode, out var device))
        {
            return (400, Error("invalid_request", "This broker issued no such device code."));
        }

        if (device.Expires < DateTimeOffset.UtcNow)
        {
            devices.Remove(deviceCode);
            return (400, Error("expired_device_code", "The code expired before it was approved."));
        }

        if (!device.Approved)
        {
            return (400, Error("authorization_pending", "The code waits for approval."));
        }

        devices.Remove(deviceCode);
        var refreshToken = Token();
        grants[refreshToken] = device.ApplicationId;
        return (200, Grant(refreshToken, refreshToken));
    }

    private object Grant(string refresh, string? refreshToken)
    {
        var brokerSession = Token();
        sessions[brokerSession] = new SessionRecord(refresh, DateTimeOffset.UtcNow.AddSeconds(SessionLifetime));
        return new { accountId = Account, accountStatus = "active", brokerSession, expiresIn = SessionLifetime, refreshToken };
    }

    private (int, object?) SignOut(string? refreshToken)
    {
        if (refreshToken is not null && grants.Remove(refreshToken))
        {
            foreach (var ended in sessions.Where(pair => pair.Value.RefreshToken == refreshToken).Select(pair => pair.Key).ToList())
            {
                sessions.Remove(ended);
            }
        }

        return (204, null);
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static object Error(string error, string message) => new { error, message };

    private sealed record Body(string? ApplicationId, string? Label, string? DeviceCode, string? UserCode, string? RefreshToken);

    private sealed record Device(string UserCode, string ApplicationId, string Label, DateTimeOffset Expires, bool Approved);

    private sealed record SessionRecord(string RefreshToken, DateTimeOffset Expires);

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
