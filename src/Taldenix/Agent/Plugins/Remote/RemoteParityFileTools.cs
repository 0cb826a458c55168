/*
 * Each class turns one tool call into one request to a remote destination over the RemoteLink it
 * is built with. RunAsync reads the tool's arguments from the RemoteCall, builds a request record
 * and hands it to call.SendAsync with a message type, a second name that sometimes varies with the
 * action, and a sentence describing the result. The ArgumentExceptions thrown here come before
 * anything is sent. Two tools take another path: RemoteFileReadTool goes through
 * call.TransferAsync, and a plugin sign-in goes through the shared static SignInResultAsync, which
 * wraps RemoteSignInClient.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Lists one folder of a session's or project's workspace on a destination, a page at a time.</summary>
internal sealed class RemoteFilesListTool : RemoteParityTool
{
	public RemoteFilesListTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		// An absent ownerKind means a session, and the id read next is taken as that kind's id, so
		// a project id needs ownerKind set as well.
		var kind = call.OptionalText("ownerKind") ?? "session";
		var owner = new RemoteOwner(kind, call.RequiredId("ownerId", "a session or project id from remote_destinations"));
		// No folder lists the owner's own folder, the one its relative paths start from.
		return call.SendAsync("files.list", new RemoteFilesList(owner, call.OptionalText("folder") is { Length: > 0 } folder ? folder : ".",
			(int?)call.Number("start")), "files", "The folder's entries.", cancellationToken);
	}
}

/// <summary>Reads, as text, a file that a session on a destination links to.</summary>
internal sealed class RemoteFileReadTool : RemoteParityTool
{
	public RemoteFileReadTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		var session = call.RequiredId("sessionId", "a session id from remote_destinations");
		var path = call.Required("path", "the path of a file the session links to");
		// TransferAsync is given a factory rather than one finished request: it builds a
		// RemoteLinkedTextRead for whatever transfer value it supplies, always with this session
		// and path.
		return call.TransferAsync<RemoteLinkedText>(RemoteMessageTypes.FileLinkedText,
			transfer => new RemoteLinkedTextRead(session, path, transfer), "The file's text.", cancellationToken);
	}
}

/// <summary>Lists the build actions, profiles and workspaces a session's build tool offers on a destination.</summary>
internal sealed class RemoteBuildActionsTool : RemoteParityTool
{
	public RemoteBuildActionsTool(RemoteLink link) : base(link) { }
	/// <summary>
	/// An omitted workspace sends null, which the request record treats as the destination's
	/// default workspace.
	/// </summary>
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken) =>
		call.SendAsync("builds.actions", new RemoteBuildActionsRead(
			call.RequiredId("sessionId", "a session id from remote_destinations"), call.OptionalText("workspace")),
			"builds.actions", "The build actions.", cancellationToken);
}

/// <summary>Lists a session's build runs on a destination, a page at a time.</summary>
internal sealed class RemoteBuildRunsTool : RemoteParityTool
{
	public RemoteBuildRunsTool(RemoteLink link) : base(link) { }
	/// <summary>
	/// An omitted start sends a null Start, and the number is cast to int? because RemoteBuildsList
	/// takes it in that form.
	/// </summary>
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken) =>
		call.SendAsync("builds.list", new RemoteBuildsList(
			call.RequiredId("sessionId", "a session id from remote_destinations"), (int?)call.Number("start")),
			"builds", "The build runs.", cancellationToken);
}

/// <summary>Reads a plugin's accounts on a destination, signs one in or out.</summary>
internal sealed class RemotePluginAccountsTool : RemoteParityTool
{
	readonly RemoteSignInClient signIns;
	/// <summary>
	/// The sign-in client is kept only for the signin action; the other actions go through
	/// call.SendAsync alone.
	/// </summary>
	public RemotePluginAccountsTool(RemoteLink link, RemoteSignInClient signIns) : base(link) => this.signIns = signIns;
	protected override async Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		// Any action that is neither read nor signin falls through to signout below.
		var action = call.Action("read", "signin", "signout");
		var plugin = call.Required("pluginId", "a plugin id from remote_plugins_read");
		// The project id is optional and goes with every action, whether read, sign-in or
		// sign-out.
		var project = call.Id("projectId");
		if (action == "read")
			return await call.SendAsync("accounts.read", new RemoteAccountsRead(plugin, project), "accounts", "The plugin's accounts.", cancellationToken).ConfigureAwait(false);
		// The account key is only required once the action is known not to be read, so a read
		// needs no key; sign-in and sign-out send the same body.
		var account = new RemoteAccountSignIn(plugin, call.Required("key", "an account key from read"), project);
		return action == "signin"
			? await SignInResultAsync(signIns, call, "accounts.signin", account, cancellationToken).ConfigureAwait(false)
			: await call.SendAsync("accounts.signout", account, "ok", "The account is signed out.", cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Runs a sign-in on the destination, shown to this user, and reports how it ended.</summary>
	internal static async Task<AgentToolResult> SignInResultAsync(RemoteSignInClient signIns, RemoteCall call, string type, object body,
		CancellationToken cancellationToken)
	{
		// The destination and the conversation's session both come from the call. A sign-in that
		// is still in progress counts as a result, not an error, and only a result that neither
		// succeeded nor is in progress becomes AgentToolResult.Error with its message.
		var result = await signIns.SignInAsync(call.Destination, type, body, call.Session, cancellationToken).ConfigureAwait(false);
		return result.Succeeded || result.InProgress ? RemoteCall.Data(result.Message, result) : AgentToolResult.Error(result.Message);
	}
}

/// <summary>Reads the destination's plugin catalog.</summary>
internal sealed class RemotePluginsReadTool : RemoteParityTool
{
	public RemotePluginsReadTool(RemoteLink link) : base(link) { }
	/// <summary>
	/// Sends RemoteEmpty.Value because the catalog read takes no arguments, as the account sign-out
	/// and host restart tools also do.
	/// </summary>
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken) =>
		call.SendAsync("plugins.read", RemoteEmpty.Value, "plugins", "The plugins.", cancellationToken);
}

/// <summary>Installs, updates, switches or removes a plugin on the destination; the act is the catalog's own JSON.</summary>
internal sealed class RemotePluginsActTool : RemoteParityTool
{
	public RemotePluginsActTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		// A missing act and an act whose JSON is null both end in the same ArgumentException;
		// otherwise the element is read with RemoteJson.Options.
		var act = (call.Json("act") ?? throw new ArgumentException("act must be a plugin act from remote_plugins_read."))
			.Deserialize<RemotePluginAct>(RemoteJson.Options) ?? throw new ArgumentException("act must be a plugin act from remote_plugins_read.");
		// Only a switch act changes the second name, to plugins.switch; every other action passes
		// ok.
		return call.SendAsync("plugins.act", act, act.Action == "switch" ? "plugins.switch" : "ok", "The act is done.", cancellationToken);
	}
}

/// <summary>Imports a plugin package attached in this conversation into the destination.</summary>
internal sealed class RemotePluginImportTool : RemoteParityTool
{
	readonly IAttachments attachments;
	readonly IFileAccess files;
	public RemotePluginImportTool(RemoteLink link, IAttachments attachments, IFileAccess files) : base(link) { this.attachments = attachments; this.files = files; }
	protected override async Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		// The attachment is uploaded first and the import then names that upload; if the upload
		// throws, no plugins.import is sent.
		var upload = await call.UploadAttachedAsync(attachments, files, cancellationToken).ConfigureAwait(false);
		return await call.SendAsync("plugins.import", new RemoteImport(upload), "plugins.imported", "The package is imported.", cancellationToken).ConfigureAwait(false);
	}
}

/// <summary>Lists the destination's plugin profiles, or applies or deletes one.</summary>
internal sealed class RemoteProfilesTool : RemoteParityTool
{
	public RemoteProfilesTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		var action = call.Action("list", "apply", "delete");
		// Listing needs no profile id or revision; those are read only for apply and delete.
		if (action == "list") return call.SendAsync("profiles.list", RemoteEmpty.Value, "profiles", "The profiles.", cancellationToken);
		var profile = new RemoteProfileRef(call.RequiredId("profileId", "a profile id from list"),
			call.Number("expectedRevision") ?? throw new ArgumentException("expectedRevision must be the profile's revision from list."));
		// Any action other than apply reaches delete here.
		return action == "apply"
			? call.SendAsync("profiles.apply", profile, "profiles.applied", "The profile is applied.", cancellationToken)
			: call.SendAsync("profiles.delete", profile, "ok", "The profile is deleted.", cancellationToken);
	}
}

/// <summary>Signs the destination out of its account.</summary>
internal sealed class RemoteAccountSignOutTool : RemoteParityTool
{
	public RemoteAccountSignOutTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken) =>
		call.SendAsync("account.signout", RemoteEmpty.Value, "ok", "The destination signs out.", cancellationToken);
}

/// <summary>Restarts the destination's program.</summary>
internal sealed class RemoteHostRestartTool : RemoteParityTool
{
	public RemoteHostRestartTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken) =>
		call.SendAsync("host.restart", RemoteEmpty.Value, "ok", "The destination restarts.", cancellationToken);
}

/// <summary>Reads or saves which folders a session on the destination may use.</summary>
internal sealed class RemoteSessionAccessTool : RemoteParityTool
{
	public RemoteSessionAccessTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		var action = call.Action("read", "save");
		var session = call.RequiredId("sessionId", "a session id from remote_destinations");
		if (action == "read")
			return call.SendAsync("session.access.read", new RemoteSessionRef(session), "session.access", "The session's folders.", cancellationToken);
		// Saving requires the revision returned by read. Omitted granted and read lists become
		// empty lists, so the save sends them empty, and primary stays optional.
		var save = new RemoteSessionAccessSave(session,
			call.Number("revision") ?? throw new ArgumentException("revision must be the session's revision from read."),
			call.List("granted") ?? [], call.OptionalText("primary")) { Read = call.List("read") ?? [] };
		return call.SendAsync("session.access.save", save, "session.access", "The session's folders are saved.", cancellationToken);
	}
}

/// <summary>Reads a session's workspace on the destination: its folder and mapped repositories.</summary>
internal sealed class RemoteSessionWorkspaceTool : RemoteParityTool
{
	public RemoteSessionWorkspaceTool(RemoteLink link) : base(link) { }
	/// <summary>
	/// Takes only a session id and sends it wrapped in a RemoteSessionRef, the same shape the
	/// access read uses.
	/// </summary>
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken) =>
		call.SendAsync("session.workspace.read", new RemoteSessionRef(call.RequiredId("sessionId", "a session id from remote_destinations")),
			"session.workspace", "The session's workspace.", cancellationToken);
}

/// <summary>Edits a queued prompt of a session on the destination.</summary>
internal sealed class RemoteQueueEditTool : RemoteParityTool
{
	public RemoteQueueEditTool(RemoteLink link) : base(link) { }
	protected override Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		// Both begin and save send the same request shape, with optional text in each; the action
		// picks queue.editing for begin and queue.saved for save as the second name.
		var action = call.Action("begin", "save");
		return call.SendAsync("queue.edit", new RemoteQueueEdit(
			call.RequiredId("sessionId", "a session id from remote_destinations"),
			call.RequiredId("promptId", "a queued prompt's id"),
			action, call.OptionalText("text")), action == "begin" ? "queue.editing" : "queue.saved", "The queued prompt is edited.", cancellationToken);
	}
}
