/*
 * Saves a connection on a remote client by building it up there as a draft. The tool opens a
 * draft, sets each requested field, runs any listed actions, then saves the draft and returns the
 * new connection id. An action may leave an interaction pending. InteractAsync turns that into a
 * browser launch plus a form or confirmation prompt, and the draft state it returns feeds the next
 * round until nothing is pending. Declined steps throw, so every failure reaches the one catch in
 * ExecuteAsync and becomes an error result, and an opened draft is closed on the remote side
 * either way.
 */
using System.Text.Json;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Tool handler built from the relay link, the draft action runner, the prompt service and the
/// browser launcher; it keeps no per-call state in fields.
/// </summary>
internal sealed class RemoteConnectionSaveTool(
	RemoteLink link,
	RemoteDrafts drafts,
	IPrompts prompts,
	IExternalBrowser browser) : IAgentToolHandler
{
	private RemoteLink link = link;

	private RemoteDrafts drafts = drafts;

	private IPrompts prompts = prompts;

	private IExternalBrowser browser = browser;

	public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(context, "context");
		var (destination, error) = RemoteTools.Resolve(link, RemoteTools.Text(input, "destination"));
		if (destination == null)
		{
			return AgentToolResult.Error(error);
		}
		if (!input.TryGetProperty("connectionFields", out var fields) || fields.ValueKind != JsonValueKind.Array)
		{
			return AgentToolResult.Error("connectionFields must list the fields to set, as remote_connection_read names them.");
		}
		// Non-string entries in connectionActions are dropped. A missing or non-array value means
		// no actions run, and the draft is saved with only its fields set.
		string[] actions = ((input.TryGetProperty("connectionActions", out var actionList) && actionList.ValueKind == JsonValueKind.Array) ? actionList.EnumerateArray().Where((JsonElement item) => item.ValueKind == JsonValueKind.String).Select((JsonElement item) => item.GetString()!).ToArray() : Array.Empty<string>());
		// Prompts are tagged with the originating session, falling back to the owner's id.
		Guid session = context.OriginatingSessionId ?? context.Owner.Id;
		// Stays null until connection.open answers; the finally block checks it to know whether
		// there is a remote draft to close.
		Guid? draftId = null;
		try
		{
			try
			{
				RemoteConnectionDraft draft = (await link.RequestAsync(destination.ClientId, "connection.open", new RemoteConnectionOpen(RemoteAdmin.OptionalText(input, "remoteProviderId"), RemoteAdmin.OptionalText(input, "remoteConnectionId")), cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).Expect("connection.draft").Read<RemoteConnectionDraft>();
				draftId = draft.DraftId;
				// Fields are sent in list order. If a later entry lacks fieldName, Value throws
				// JsonException after the earlier fields were already applied; the catch reports
				// it and the draft is closed unsaved.
				foreach (JsonElement field in fields.EnumerateArray())
				{
					RemoteConnectionFieldValue fieldValue = Value(field);
					await FieldAsync(destination, draft.DraftId, fieldValue.Name, fieldValue.Value, fieldValue.SecretEdit, fieldValue.Rows, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				}
				foreach (string action in actions)
				{
					draft = await drafts.RunAsync(destination.ClientId, draft.DraftId, action, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					// InteractAsync returns the next draft state, so this repeats until the remote
					// reports no interaction or a declined step throws out of the loop.
					while (draft.Interaction != null)
					{
						draft = await InteractAsync(destination, draft.DraftId, draft.Interaction, session, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					}
				}
				string connectionId = (await link.RequestAsync(destination.ClientId, "connection.save", new RemoteConnectionDraftRef(draft.DraftId), cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).Expect("ok").Read<RemoteConnectionSaved>().ConnectionId;
				return RemoteTools.Json(
					new
					{
						connectionId = connectionId
					});
			}
			catch (Exception ex) when (ex is RemoteErrorException || ex is RemoteUnavailableException || ex is TimeoutException || ex is InvalidOperationException || ex is JsonException)
			{
				// A timeout gets a message naming the destination. Other caught exceptions pass
				// their own message through, including the InvalidOperationException from
				// CancelAsync and the JsonException from Value.
				string message = (ex is TimeoutException ? destination.Name + " did not answer." : ex.Message);
				return AgentToolResult.Error(message);
			}
		}
		finally
		{
			if (draftId.HasValue)
			{
				try
				{
					// Closing uses CancellationToken.None so the draft is still released after the
					// caller's token has fired. Unavailability or a timeout here is swallowed so
					// it cannot replace the result already being returned.
					await link.RequestAsync(destination.ClientId, "connection.close", new RemoteConnectionDraftRef(draftId.GetValueOrDefault()), CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
				}
				catch (Exception ex) when (ex is RemoteUnavailableException || ex is TimeoutException)
				{
				}
			}
		}
	}

	/// <summary>
	/// Sends one field assignment and reads back the updated draft; value, secretEdit and rows are
	/// passed on as given, nulls included.
	/// </summary>
	private async Task<RemoteConnectionDraft> FieldAsync(RelayClientInfo destination, Guid draftId, string name, string? value, string? secretEdit, IReadOnlyList<IReadOnlyList<RemoteConnectionFieldValue>>? rows, CancellationToken cancellationToken)
	{
		return (await link.RequestAsync(destination.ClientId, "connection.field", new RemoteConnectionFieldSet(draftId, name, value, secretEdit, rows), cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).Expect("connection.draft").Read<RemoteConnectionDraft>();
	}

	private async Task<RemoteConnectionDraft> InteractAsync(RelayClientInfo destination, Guid draftId, RemoteInteraction interaction, Guid session, CancellationToken cancellationToken)
	{
		// Only an absolute https address is used; anything else counts as none. For the browser
		// kind that means no browser launch, and for the other kinds it means an error.
		Uri? address = Uri.TryCreate(interaction.Uri, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps ? parsed : null;
		string title = "Remote: " + destination.Name;
		// A browser sign-in needs both a field to receive the callback and an action to continue
		// with; lacking either, it falls through to the handling below.
		if (interaction.Kind == "browser" && interaction.CallbackField != null && interaction.ContinueActionId != null)
		{
			string callbackField = interaction.CallbackField;
			string continueActionId = interaction.ContinueActionId;
			if (address != null)
			{
				await browser.OpenAsync(address, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			FormResult formResult = await prompts.AskFormAsync(new FormPrompt(title, interaction.Text, [new StringFormField("callback", "The code the sign-in page shows")
			{
				Required = true
			}])
			{
				SessionId = session
			}, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			// Only an accepted form whose callback is a string goes on; declining, or any other
			// value, cancels.
			if (formResult.Outcome == FormOutcome.Accepted && formResult.Values?.GetValueOrDefault("callback") is { ValueKind: JsonValueKind.String } callback)
			{
				await FieldAsync(destination, draftId, callbackField, callback.GetString(), null, null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				// The continue action's draft is returned as is, so any further interaction it
				// carries is handled by the loop in ExecuteAsync.
				return await drafts.RunAsync(destination.ClientId, draftId, continueActionId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			return await CancelAsync(destination, draftId, interaction, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		if (address == null)
		{
			throw new InvalidOperationException(destination.Name + " asks for a step this tool cannot show: " + interaction.Text);
		}
		bool isPrerequisite = interaction.Kind == "prerequisite";
		// A prerequisite is rechecked through RecheckActionId, and other kinds continue through
		// ContinueActionId. When the chosen id is missing the step cannot be finished, so it is
		// cancelled.
		string? nextActionId = (isPrerequisite ? interaction.RecheckActionId : interaction.ContinueActionId);
		if (nextActionId == null)
		{
			return await CancelAsync(destination, draftId, interaction, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		await browser.OpenAsync(address, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		string? code = interaction.Code;
		// For example, Text "Approve the request." with a code gives "Approve the request. Code:
		// <code>. Address: <address>. Press Continue when you have finished."
		string codeNote = ((code != null) ? (" Code: " + code + ".") : string.Empty);
		string confirmLabel = (isPrerequisite ? "Check again" : "Continue");
		if (!(await prompts.ConfirmAsync(new ConfirmPrompt(title, interaction.Text + codeNote + " Address: " + address + ". Press " + confirmLabel + " when you have finished.")
		{
			ConfirmLabel = confirmLabel,
			DenyLabel = "Cancel",
			SessionId = session
		}, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).Confirmed)
		{
			return await CancelAsync(destination, draftId, interaction, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		return await drafts.RunAsync(destination.ClientId, draftId, nextActionId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}

	/// <summary>
	/// Runs the remote cancel action when one is offered, then always throws, so no draft is ever
	/// returned. The throw unwinds to ExecuteAsync, which reports it and closes the draft.
	/// </summary>
	private async Task<RemoteConnectionDraft> CancelAsync(RelayClientInfo destination, Guid draftId, RemoteInteraction interaction, CancellationToken cancellationToken)
	{
		if (interaction.CancelActionId != null)
		{
			await drafts.RunAsync(destination.ClientId, draftId, interaction.CancelActionId, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		throw new InvalidOperationException("The sign-in was cancelled; nothing was saved.");
	}

	/// <summary>
	/// Parses one connectionFields entry. fieldRows is an array of rows, and each row is an array
	/// of entries parsed by this same method. A row that is not an array makes EnumerateArray throw
	/// InvalidOperationException, which ExecuteAsync also reports as an error.
	/// </summary>
	private static RemoteConnectionFieldValue Value(JsonElement field)
	{
		string fieldName = ((field.TryGetProperty("fieldName", out var name) && name.ValueKind == JsonValueKind.String) ? name.GetString()! : string.Empty);
		if (fieldName.Length == 0)
		{
			throw new JsonException("Each of connectionFields needs fieldName.");
		}
		IReadOnlyList<IReadOnlyList<RemoteConnectionFieldValue>>? rows = ((field.TryGetProperty("fieldRows", out var fieldRows) && fieldRows.ValueKind == JsonValueKind.Array) ? fieldRows.EnumerateArray().Select((JsonElement row) => (IReadOnlyList<RemoteConnectionFieldValue>)row.EnumerateArray().Select(Value).ToList()).ToList() : null);
		return new RemoteConnectionFieldValue(fieldName, RemoteAdmin.OptionalText(field, "fieldValue"), RemoteAdmin.OptionalText(field, "secretEdit"), rows);
	}
}
