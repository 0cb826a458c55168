/*
 * Connects a remote link to the build runs service. Integration takes the runs service from the
 * plugin context and builds a handler around it with the link, the transfers and the system clock.
 * The handler picks a branch by message type, reads the typed body, calls the matching runs
 * operation and answers the sender, tagging the reply with the request's id. Watch requests share
 * one subscription to run changes, made on the first watch, and every change is passed to the
 * watch. Disposal stops the watch first and then drops the subscription.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Remote;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.BuildTool.Contracts;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Remote.BuildTool;

// The remote face of the build tool plugin. It turns a linked connection's messages into calls on the
// build runs, and their results into messages again.
public sealed class Integration : IRemoteIntegration
{
	public IRemoteParentHandler Create(
	           PluginContext context,
	           RemoteLink link,
	           IRemoteLinkedFiles linkedFiles,
	           IRemoteSignIns signIns,
	           IRemoteTransfers transfers,
	           ILogger logger)
	{
		// Only the context is checked here; the other arguments reach the handler as given.
		ArgumentNullException.ThrowIfNull(context);
		return new BuildsHandler(context.Services.Import<IBuildRuns>("taldenix.build-tool", "build.runs"), link, transfers, TimeProvider.System, logger);
	}
}

internal sealed class BuildsHandler : IRemoteParentHandler
{
	IBuildRuns runs;
	RemoteLink link;
	IRemoteTransfers transfers;
	readonly RemoteChangeWatch watch;
	/// <summary>
	/// A single slot, so two watch requests at once cannot both create a subscription.
	/// </summary>
	readonly SemaphoreSlim subscribing = new(initialCount: 1, maxCount: 1);
	/// <summary>
	/// Null until the first watch request, and set back to null by DisposeAsync.
	/// </summary>
	IAsyncDisposable? subscription;

	public BuildsHandler(IBuildRuns runs, RemoteLink link, IRemoteTransfers transfers, TimeProvider time, ILogger logger)
	{
		(this.runs, this.link, this.transfers) = (runs, link, transfers);
		// The watch gets the link and the builds.changed type and is told about each change by the
		// subscription callback.
		watch = new RemoteChangeWatch(this.link, "builds.changed", time, logger);
	}

	public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
	{
		switch (message.Type)
		{
			case "builds.actions":
			{
				var read = message.Read<RemoteBuildActionsRead>();
				var actions = await runs.ListActionsAsync(read.SessionId, read.Workspace, cancellationToken).ConfigureAwait(false);
				// Each action becomes a JsonElement serialized with RemoteJson.Options, and each
				// workspace is reduced to its path and name.
				await ReplyAsync(from, message, "builds.actions",
				                 new RemoteBuildActions(
				                     actions.Workspace,
				                     [.. actions.Actions.Select(action => JsonSerializer.SerializeToElement(action, RemoteJson.Options))],
				                     actions.Profiles,
				                     actions.Problem,
				                     [.. actions.Workspaces.Select(workspace => new RemoteBuildWorkspace(workspace.Path, workspace.Name))]),
				                 cancellationToken).ConfigureAwait(false);
				return;
			}

			case "builds.list":
			{
				var ask = message.Read<RemoteBuildsList>();
				// A missing start position becomes 0. The reply type is builds, not the request
				// type.
				var listed = await runs.ListRunsAsync(new ConversationOwner(ask.OwnerId), ask.Start ?? 0, cancellationToken).ConfigureAwait(false);
				await ReplyAsync(from, message, "builds",
				                 new RemoteBuildRuns(
				                     [.. listed.Runs.Select(run => new RemoteBuildRun(run.RunId, run.Owner.Id, run.Target, run.State, run.Started, run.EndedAt))],
				                     listed.Omitted,
				                     listed.Next),
				                 cancellationToken).ConfigureAwait(false);
				return;
			}

			case "builds.watch":
				// Subscribing comes first, so if it fails the sender is never added and gets no
				// ok.
				await SubscribeAsync(cancellationToken).ConfigureAwait(false);
				watch.Add(from);
				await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
				return;

			case "builds.unwatch":
				// The shared subscription stays in place even after every watcher is removed; only
				// disposal ends it.
				watch.Remove(from);
				await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
				return;

			case "build.start":
			{
				var requested = message.Read<RemoteBuildStart>();
				// A request without a start body fails here, before any run is started.
				var start = requested.Start ?? throw new ArgumentException("A build start needs what it runs.");
				var runId = await runs.StartAsync(requested.SessionId,
				                                  new BuildStart(start.Kind, start.ActionName, start.ActionValues, start.Operation, start.Target, start.TestProject, start.Selection, start.Configuration, start.Framework, start.Profile, start.Restore, start.NoBuild, start.Workspace, start.TimeoutMs),
				                                  cancellationToken).ConfigureAwait(false);
				await ReplyAsync(from, message, "build", new RemoteBuildStarted(runId), cancellationToken).ConfigureAwait(false);
				return;
			}

			case "build.read":
			{
				var read = message.Read<RemoteBuildRead>();
				// The page is read inside the transfer callback with the token the transfer
				// supplies, not the request's token.
				await transfers.SendAsync(from, message, read.TransferId, async token =>
				{
					var page = await runs.ReadAsync(new ConversationOwner(read.OwnerId), read.RunId, read.Section, read.Start ?? 0, token).ConfigureAwait(false);
					return new RemoteBuildPage(page.Section, page.Frame, page.Units, page.Next);
				}, cancellationToken).ConfigureAwait(false);
				return;
			}

			case "build.cancel":
			{
				var cancel = message.Read<RemoteBuildCancel>();
				var cancelled = await runs.CancelAsync(new ConversationOwner(cancel.OwnerId), cancel.RunId, cancellationToken).ConfigureAwait(false);
				await ReplyAsync(from, message, "build.cancelled",
				                 new RemoteBuildCancelled(cancelled.CancellationRequested, cancelled.TerminalState, cancelled.Settled), cancellationToken).ConfigureAwait(false);
				return;
			}
		}

		// Every handled case returns, so only unknown types reach this throw, and the sender gets
		// no reply.
		throw new ArgumentException($"The request type {message.Type} is not a build request.");
	}

	public async ValueTask DisposeAsync()
	{
		watch.Dispose();
		// Exchange takes the subscription and clears it in one step, so a second DisposeAsync
		// finds null and disposes nothing twice.
		var current = Interlocked.Exchange(ref subscription, null);
		if (current is not null) await current.DisposeAsync().ConfigureAwait(false);
	}

	async Task SubscribeAsync(CancellationToken cancellationToken)
	{
		// If the token is cancelled while waiting, this throws and nothing is subscribed.
		await subscribing.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// The ??= makes only the first caller subscribe. Later callers keep the existing
			// subscription, and the change value is ignored: every change just signals the watch.
			subscription ??= await runs.SubscribeAsync(_ =>
			{
				watch.Changed();
				return ValueTask.CompletedTask;
			}, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			subscribing.Release();
		}
	}

	/// <summary>
	/// The reply goes only to the requester, and carrying request.Id lets the peer match it to its
	/// request.
	/// </summary>
	Task ReplyAsync(string to, RemoteMessage request, string type, object body, CancellationToken cancellationToken)
		=> link.SendAsync(to, type, body, request.Id, cancellationToken);
}
