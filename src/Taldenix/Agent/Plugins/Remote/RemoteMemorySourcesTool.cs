/*
 * One agent tool that lists, adds, saves and removes Memory sources on a destination, and reads or
 * changes its processing settings, languages and engines. Save, remove and setLanguages all need
 * the caller's expectedRevision. Adding takes two round trips: a draft request returns a fresh
 * source id and revision, and then the caller's fields are saved onto that draft. If that save
 * fails in one of the expected ways, the draft is removed again and the result of that removal is
 * reported alongside the save error.
 */
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Reads a destination's Memory sources, changes one, drafts and saves a new one, and reads or changes the
/// destination's shared processing settings.</summary>
internal sealed class RemoteMemorySourcesTool : RemoteParityTool
{
	public RemoteMemorySourcesTool(RemoteLink link) : base(link) { }
	protected override async Task<AgentToolResult> RunAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		// Every listed name except engine has its own case, so the default branch is what serves
		// engine.
		switch (call.Action("list", "add", "save", "remove", "processing", "languages", "setLanguages", "engine"))
		{
			case "list":
				return await call.SendAsync("memory.list", RemoteEmpty.Value, "memory", "Memory's sources.", cancellationToken).ConfigureAwait(false);
			case "add":
				return await AddAsync(call, cancellationToken).ConfigureAwait(false);
			case "save":
				return await call.SendAsync("memory.save", Save(call, call.RequiredId("remoteSourceId", "a source id from list"), Revision(call)),
					"memory.source", "The source is saved.", cancellationToken).ConfigureAwait(false);
			case "remove":
				return await call.SendAsync("memory.remove", new RemoteMemoryRemove(
					call.RequiredId("remoteSourceId", "a source id from list"), Revision(call)), "ok", "The source is removed.", cancellationToken).ConfigureAwait(false);
			case "processing":
				return await call.SendAsync("memory.processing", RemoteEmpty.Value, "memory.processing", "Memory's processing.", cancellationToken).ConfigureAwait(false);
			case "languages":
				return await call.SendAsync("memory.languages", RemoteEmpty.Value, "memory.languages",
					"The installed languages.", cancellationToken).ConfigureAwait(false);
			case "setLanguages":
				return await call.SendAsync("memory.languages.save", new RemoteMemoryLanguagesSave(
					Revision(call), call.List("addLanguages") ?? [], call.List("removeLanguages") ?? []),
					"memory.processing.configuration", "The languages are saved.", cancellationToken).ConfigureAwait(false);
			default:
				return await call.SendAsync("memory.engine", new RemoteMemoryEngineAct(
					call.Required("engineKind", "TextRecognition, MediaDecoding or Embedding"),
					call.Required("engineAction", "install, cancel or remove")), "memory.engine",
					"The engine's state.", cancellationToken).ConfigureAwait(false);
		}
	}
	/// <summary>
	/// Drafts a fresh source, saves it with what the call supplied, and removes the draft again when the save fails,
	/// reporting how the removal went.
	/// </summary>
	private static async Task<AgentToolResult> AddAsync(RemoteCall call, CancellationToken cancellationToken)
	{
		// The fields are read before the draft is requested, so a missing sourceName throws here
		// without leaving a draft behind. The empty id and zero revision are only placeholders
		// that are replaced below.
		var edit = Save(call, Guid.Empty, 0);
		// If the draft request itself fails, the exception propagates and there is nothing to
		// clean up.
		var draft = (await call.RequestAsync("memory.draft", RemoteEmpty.Value, "memory.source", cancellationToken)
			.ConfigureAwait(false)).Read<RemoteMemorySourceRevision>();
		string? saveError;
		try
		{
			// The with-expression overwrites the placeholders with the draft's id and revision, so
			// the save targets the draft just made.
			var saved = await call.RequestAsync("memory.save", edit with { SourceId = draft.SourceId, ExpectedRevision = draft.Revision },
				"memory.source", cancellationToken).ConfigureAwait(false);
			return RemoteCall.Data("The source is added.", saved.Body);
		}
		catch (Exception error) when (error is RemoteErrorException or RemoteUnavailableException or TimeoutException
			or OperationCanceledException or OAuthBroker.Client.RelayFrameTooLargeException)
		{
			// Only the failure kinds listed above lead to cleanup; any other exception propagates
			// and leaves the draft in place. The message shown prefers the destination's refusal
			// text, then a timeout note naming the destination, then the exception's own message.
			saveError = error is RemoteErrorException refused ? refused.Shown
				: error is TimeoutException ? call.Destination.Name + " did not answer the save." : error.Message;
		}
		var (removal, removalError) = await Cleanup(call, draft).ConfigureAwait(false);
		// The block keeps the draft's id and revision next to both errors, so an uncertain draft
		// can still be found and removed later.
		var block = System.Text.Json.JsonSerializer.SerializeToElement(new
		{
			sourceId = draft.SourceId, revision = draft.Revision, saveError,
			cleanup = removal, cleanupError = removalError
		}, RemoteJson.Options);
		return new AgentToolResult([new ToolTextContent("The source was not added: " + saveError)], true, block);
	}
	private static async Task<(string Outcome, string? Error)> Cleanup(RemoteCall call, RemoteMemorySourceRevision draft)
	{
		// Cleanup has three outcomes. It is "removed" on success, "failed" with the destination's
		// text when the destination refuses, and "uncertain" when the destination was unreachable
		// or silent, since the draft may or may not be gone. Any other exception propagates.
		try
		{
			// CancellationToken.None lets the removal go ahead even when the failed save was
			// itself a cancellation.
			await call.RequestAsync("memory.remove", new RemoteMemoryRemove(draft.SourceId, draft.Revision),
				"ok", CancellationToken.None).ConfigureAwait(false);
			return ("removed", null);
		}
		catch (RemoteErrorException removed)
		{
			return ("failed", removed.Shown);
		}
		catch (Exception cleanupError) when (cleanupError is RemoteUnavailableException or TimeoutException)
		{
			return ("uncertain", cleanupError is TimeoutException
				? call.Destination.Name + " did not answer the removal." : cleanupError.Message);
		}
	}
	/// <summary>
	/// An empty rootPath counts as absent, and missing folder or extension lists become empty
	/// lists. AddAsync passes Guid.Empty and revision 0 here as placeholders.
	/// </summary>
	private static RemoteMemorySave Save(RemoteCall call, Guid sourceId, long revision) =>
		new(sourceId, revision, call.Required("sourceName", "the source's name"),
			call.OptionalText("rootPath") is { Length: > 0 } root ? root : null,
			new(call.List("excludedFolders") ?? [], call.List("excludedExtensions") ?? []),
			new(call.List("removedFolders") ?? [], call.List("removedExtensions") ?? []));
	/// <summary>
	/// Throws when expectedRevision is absent, so save, remove and setLanguages cannot be sent
	/// without it.
	/// </summary>
	private static long Revision(RemoteCall call) =>
		call.Number("expectedRevision") ?? throw new ArgumentException("expectedRevision must be the revision read.");
}
