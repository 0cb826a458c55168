/*
 * One agent tool that carries out a chosen action on a destination's MCP servers along three
 * paths. The read-only actions read, server and log send a small request and return the reply
 * directly. Every other action shares one RemoteMcpAct record built from all the optional
 * arguments. Of those, signin goes through the shared sign-in flow, while cancelsignin, secret and
 * account.projects return the plain reply. The rest expect an mcp.result reply whose Succeeded
 * flag decides between data and an error result.
 */
using System.Text.Json;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Reads and changes the plugin's own MCP servers on a destination.
/// </summary>
internal sealed class RemoteMcpTool(RemoteLink link, RemoteSignInClient signIns) : RemoteParityTool(link)
{
	/// <summary>
	/// This is the list handed to call.Action. Any name here that neither switch handles falls
	/// through to the mcp.result path at the end.
	/// </summary>
	private static readonly string[] Actions =
	[
		"read", "server", "log", "add", "update", "remove", "enable", "allow", "retry", "filter",
		"account.choose", "account.create", "account.rename", "account.remove", "account.projects",
		"signin", "cancelsignin", "signout", "secret"
	];
	private readonly RemoteSignInClient signIns = signIns;
	protected override async Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		var action = call.Action(Actions);
		var projectId = call.Id("projectId");
		// An empty serverKey counts as absent, so the server action refuses it and the act record
		// carries null.
		var serverKey = call.OptionalText("serverKey") is { Length: > 0 } chosen ? chosen : null;
		switch (action)
		{
			case "read":
				return await call.SendAsync("mcp.read", new RemoteMcpRead(projectId), "mcp",
					"The MCP servers.", cancellationToken).ConfigureAwait(false);
			case "server":
				return await call.SendAsync("mcp.server", new RemoteMcpServerRead(
					serverKey ?? throw new ArgumentException("serverKey must be a server's key from read."), projectId), "mcp.server",
					"The server.", cancellationToken).ConfigureAwait(false);
			case "log":
				return await call.SendAsync("mcp.log", new RemoteMcpLogRead(call.Required("logKey", "a server's key or the plugin log's"), projectId),
					"mcp.log", "The log.", cancellationToken).ConfigureAwait(false);
		}
		// toolFilter is deserialized only from a JSON object; any other shape becomes null.
		var toolFilter = call.Json("toolFilter") is { ValueKind: JsonValueKind.Object } filter
			? filter.Deserialize<RemoteMcpToolFilter>(RemoteJson.Options) : null;
		var act = new RemoteMcpAct(action, serverKey, projectId,
			call.OptionalText("serverName"), call.Json("serverEntry"), call.Bool("serverEnabled"), call.Bool("granted"),
			toolFilter, call.OptionalText("accountId"), call.OptionalText("accountLabel"),
			call.Id("assignTo"), call.OptionalText("secretName"));
		switch (action)
		{
			case "signin":
				// This is the only place the sign-in client is used.
				return await RemotePluginAccountsTool.SignInResultAsync(signIns, call, "mcp.act", act, cancellationToken).ConfigureAwait(false);
			case "cancelsignin":
			case "secret":
				return await call.SendAsync("mcp.act", act, "ok", "Done.", cancellationToken).ConfigureAwait(false);
			case "account.projects":
				return await call.SendAsync("mcp.act", act, "mcp.projects", "The projects that use the account.", cancellationToken).ConfigureAwait(false);
		}
		// Reached by add, update, remove, enable, allow, retry, filter, signout and the account
		// actions other than account.projects.
		var reply = await call.RequestAsync("mcp.act", act, "mcp.result", cancellationToken).ConfigureAwait(false);
		var result = reply.Read<RemoteMcpResult>();
		// A refusal reported inside the reply becomes an error result, not an exception, and a
		// missing message falls back to fixed text.
		return result.Succeeded
			? RemoteCall.Data(result.Message ?? "Done.", reply.Body)
			: AgentToolResult.Error(result.Message ?? "MCP refused the action.");
	}
}
