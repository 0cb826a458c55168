/*
 * Three agent tools that turn a call's named arguments into build requests sent over the remote
 * link: one starts a build, test or action run, one reads a run's summary or log, and one asks a
 * run to stop. Each overrides RunAsync from RemoteParityTool and reads its arguments from the
 * RemoteCall. Each then hands a message name, a request record, a reply name and a success text to
 * the call's send or transfer method. Start needs a session id, while read and cancel need an
 * owner id and a run id.
 */
using System.Text.Json;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Queues a build, starts a test run, or starts a named action on a destination.</summary>
internal sealed class RemoteBuildStartTool : RemoteParityTool
{
	public RemoteBuildStartTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		var kind = call.Text("kind");
		// Any kind other than these three is refused before anything is sent.
		if (kind is not "action" and not "build" and not "test")
		{
			throw new ArgumentException("kind must be action, build or test.");
		}
		// actionValues is kept only when it is a JSON object, read as string-to-string pairs; any
		// other shape or an absent value leaves it null instead of failing.
		var actionValues = call.Json("actionValues") is { ValueKind: JsonValueKind.Object } value
			? value.Deserialize<Dictionary<string, string>>(RemoteJson.Options) : null;
		// Unset restore and noBuild flags default to false, and an unset timeout defaults to
		// 600,000 ms, which is ten minutes.
		var request = new RemoteBuildStartRequest(
			kind, call.OptionalText("actionName"),
			actionValues,
			call.OptionalText("operation"), call.OptionalText("target"),
			call.OptionalText("testProject"), call.Json("selection"),
			call.OptionalText("configuration"), call.OptionalText("framework"),
			call.OptionalText("profile"), call.Bool("restore") ?? false,
			call.Bool("noBuild") ?? false, call.OptionalText("workspace"),
			(int?)call.Number("timeoutMs") ?? 600_000);
		return call.SendAsync("build.start", new RemoteBuildStart(
			call.RequiredId("sessionId", "a session id from remote_destinations"),
			request),
			"build", "The run is admitted.", cancellationToken);
	}
}

/// <summary>Reads a run's summary or log on a destination.</summary>
internal sealed class RemoteBuildReadTool : RemoteParityTool
{
	public RemoteBuildReadTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		var owner = call.RequiredId("remoteOwnerId", "the session's or worker's id");
		var run = call.RequiredId("runId", "a run id from remote_build_runs");
		// An absent or empty section falls back to "summary", which also fills the success text,
		// for example "The run's summary.".
		var section = call.OptionalText("section") is { Length: > 0 } chosen ? chosen : "summary";
		// The request is built inside the callback because it needs the transfer value that
		// TransferAsync supplies; startAt stays null when not given.
		return call.TransferAsync<RemoteBuildPage>("build.read", transfer => new RemoteBuildRead(
			owner, run, section,
			(int?)call.Number("startAt"),
			transfer),
			$"The run's {section}.", cancellationToken);
	}
}

/// <summary>Cancels a destination's run.</summary>
internal sealed class RemoteBuildCancelTool : RemoteParityTool
{
	public RemoteBuildCancelTool(RemoteLink link) : base(link) { }
	/// <summary>
	/// The success text says only that a stop was asked for, not that the run has ended.
	/// </summary>
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken) =>
		call.SendAsync("build.cancel", new RemoteBuildCancel(
			call.RequiredId("remoteOwnerId", "the session's or worker's id"),
			call.RequiredId("runId", "a run id from remote_build_runs")),
			"build.cancelled", "The run was asked to stop.", cancellationToken);
}
