using System.Net;
using System.Net.Http;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// Sends the requests of HTTP servers with their configured headers, each secret resolved from the secure store
/// for the server's credential scope. A server that answers 401 needs a sign-in, which is reported as such; the
/// interactive sign-in itself is not part of this plugin.
/// </summary>
internal sealed class McpOAuthCoordinator(IPluginSecureStore secureStore)
{
    private readonly McpSecretResolver secrets = new(secureStore);

    internal async Task<HttpResponseMessage> SendAsync(IWebClient web, McpServerConfig config, McpCredentialScope scope,
        HttpRequestMessage request, CancellationToken cancellationToken, bool requireAuthorization, McpDiagnostics diagnostics)
    {
        foreach ((string header, string value) in config.Headers)
        {
            request.Headers.Remove(header);
            request.Headers.TryAddWithoutValidation(header, await secrets.ResolveAsync(scope, value, cancellationToken).ConfigureAwait(false));
        }
        HttpResponseMessage response = await web.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized && requireAuthorization && config.AuthMode != "none")
        {
            response.Dispose();
            diagnostics.Log("client", ToolSourceLogLevel.Information, $"{config.Name} answered 401 Unauthorized.");
            throw new McpAuthenticationRequiredException($"{config.Name} needs a sign-in. Choose Sign in under Settings, MCP servers.");
        }
        return response;
    }

    /// <summary>A legacy SSE server may only point its message endpoint at its own origin.</summary>
    internal bool AllowsLegacyEndpoint(McpCredentialScope scope, McpServerConfig config, Uri endpoint) =>
        config.Url is { } url
        && string.Equals(url.Scheme, endpoint.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(url.Authority, endpoint.Authority, StringComparison.OrdinalIgnoreCase);
}
