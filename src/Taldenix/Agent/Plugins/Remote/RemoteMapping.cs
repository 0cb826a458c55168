/*
 * Converts between the agent's transcript, queued-prompt and reply types and the remote records
 * exchanged with a remote client, serializing embedded values into JsonElement through
 * RemoteJson.Options. Outbound, Entry and Queue flatten transcript entries and waiting messages,
 * while Prompt and Reply pick a kind string from the concrete subtype. Inbound, the other Prompt
 * and Reply overloads switch on that kind string and rebuild the matching subtype. Pairs of
 * private helpers translate form fields, link actions and link states between enums and strings.
 * Inbound data that names an unknown kind or lacks the member its kind needs raises
 * ArgumentException, while an outbound prompt of an unhandled type yields null.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Turns transcript and prompt types into their remote projection, and back, in one place.
/// </summary>
internal static class RemoteMapping
{
	/// <summary>
	/// Picks one of three shapes, and every shape carries the same serialized stored projection.
	/// Tool results are checked before the role, so an entry with results and role "tool-call"
	/// still gets the results text.
	/// </summary>
	internal static RemoteEntry Entry(TranscriptEntry entry, AttachmentRules rules)
	{
		var stored = JsonSerializer.SerializeToElement(TranscriptPresentation.ProjectStored(entry), RemoteJson.Options);
		// Result ids "a" and "b" give the text "Tool: a, b"; the entry's own text is not sent.
		if (entry.ToolResults.Count > 0)
		{
			return new RemoteEntry(
				entry.Id, entry.Sequence, entry.Role,
				"Tool: " + string.Join(", ",
					entry.ToolResults.Select(result => result.ToolId)), null) { Stored = stored };
		}
		// When ToolCallText.Label yields null, the plain label "Tool" is used.
		if (entry.Role == "tool-call")
		{
			return new RemoteEntry(entry.Id, entry.Sequence, entry.Role,
				ToolCallText.Label(entry.Text) ?? "Tool", null) { Stored = stored };
		}
		// The note is split into display text and attached files. With no files the link list is
		// null rather than empty, and each file's kind comes from the attachment rules for its
		// full path.
		var (text, files) = SourceFilesNote.Read(entry.Text);
		return new RemoteEntry(entry.Id, entry.Sequence, entry.Role, text,
			files.Count > 0
				? [.. files.Select(file => new RemoteFileLink(file.Name, file.FullPath, FileKind(rules.KindOf(file.FullPath))))]
				: null)
		{ Stored = stored };
	}

	/// <summary>
	/// With no live conversation the queue is an empty list. Each waiting message keeps its prompt
	/// id, and its previews become a JsonElement.
	/// </summary>
	internal static IReadOnlyList<RemoteWaitingMessage> Queue(LiveConversation? live)
		=> live is null ? [] : [.. live.Waiting.Select(waiting => new RemoteWaitingMessage(
			waiting.PromptId, waiting.Text, waiting.AttachmentCount)
		{
			Attachments = waiting.AttachmentNames,
			Previews = JsonSerializer.SerializeToElement(waiting.Previews, RemoteJson.Options),
		})];

	/// <summary>
	/// Any kind not listed here, including values added later to the enum, maps to "other".
	/// </summary>
	internal static string FileKind(AttachmentFileKind kind) => kind switch
	{
		AttachmentFileKind.Image => "image",
		AttachmentFileKind.Pdf => "pdf",
		AttachmentFileKind.Office => "office",
		AttachmentFileKind.Text => "text",
		_ => "other",
	};

	/// <summary>
	/// Returns null for prompt types it does not handle, so callers must skip those prompts rather
	/// than expect an exception.
	/// </summary>
	internal static RemotePrompt? Prompt(QueuedPrompt queued, IReadOnlyDictionary<Guid, string> projectNames)
	{
		var prompt = queued.Prompt;
		RemotePrompt? remote = prompt switch
		{
			ConfirmPrompt value => new RemotePrompt(queued.Id, queued.FeatureName,
					"confirm", value.Title, value.Message)
				{ Confirm = new(value.ConfirmLabel, value.DenyLabel) },
			AskPrompt value => new RemotePrompt(queued.Id, queued.FeatureName,
					"ask", value.Title, value.Message)
				{
					Ask = new([.. value.Questions.Select(question => new RemoteQuestion(
						question.Text, question.Choices, question.Multiple,
						question.FreeText, question.Required, question.Recommended))])
				},
			FormPrompt value => new RemotePrompt(queued.Id, queued.FeatureName,
					"form", value.Title, value.Message)
				{ Form = new([.. value.Fields.Select(Field)]) },
			SecretPrompt value => new RemotePrompt(queued.Id, queued.FeatureName,
					"secret", value.Title, value.Message)
				{ Secret = new(value.Key) },
			ConsentPrompt value => new RemotePrompt(queued.Id, queued.FeatureName,
					"consent", value.Title, value.Message)
				{ Consent = new(value.Subject, value.Fingerprint, value.Reconsider) },
			UrlActionPrompt value => new RemotePrompt(queued.Id, queued.FeatureName,
					"urlAction", value.Title, value.Message)
				{
					UrlAction = new(value.DisplayedUri.AbsoluteUri,
						value.LaunchUri?.AbsoluteUri,
						[.. value.Actions.Select(Action)], State(value.State))
				},
			PasswordPrompt value => new RemotePrompt(queued.Id, queued.FeatureName,
					"password", value.Title, value.Message)
				{ Password = new(value.Asker, value.Command, value.Challenge) },
			_ => null,
		};
		// The project name is looked up only when the prompt has a project id. A missing id or a
		// missing dictionary entry both leave the name null.
		return remote is null ? null : remote with
		{
			ProjectId = prompt.ProjectId,
			ProjectName = prompt.ProjectId is { } id && projectNames.TryGetValue(id, out var name) ? name : null,
			SessionId = prompt.SessionId,
			SessionTitle = prompt.SessionTitle,
		};
	}

	/// <summary>
	/// Rebuilds the local prompt from its kind string, then applies identity fields to whichever
	/// subtype was built. Argument order matters in the consent and password arms: Required runs
	/// first and throws on a missing member, and the later direct reads depend on that.
	/// </summary>
	internal static Prompt Prompt(RemotePrompt remote) => remote.Kind switch
	{
		"confirm" => (Prompt)new ConfirmPrompt(remote.Title, remote.Message)
		{
			// Confirm is the only kind whose member is optional; without it both labels stay null.
			ConfirmLabel = remote.Confirm?.ConfirmLabel,
			DenyLabel = remote.Confirm?.DenyLabel,
		},
		"ask" => new AskPrompt(remote.Title, remote.Message,
			[.. Required(remote.Ask).Questions.Select(question => new PromptQuestion(
				question.Text, question.Choices, question.Multiple,
				question.FreeText) { Required = question.Required, Recommended = question.Recommended })]),
		"form" => new FormPrompt(remote.Title, remote.Message,
			[.. Required(remote.Form).Fields.Select(Field)]),
		"secret" => new SecretPrompt(remote.Title, remote.Message, Required(remote.Secret).Key),
		"consent" => new ConsentPrompt(remote.Title, remote.Message, Required(remote.Consent).Subject,
			remote.Consent.Fingerprint) { Reconsider = remote.Consent.Reconsider },
		"urlAction" => Link(remote.Title, remote.Message, Required(remote.UrlAction)),
		"password" => new PasswordPrompt(remote.Title, remote.Message,
			Required(remote.Password).Asker, remote.Password.Command, remote.Password.Challenge),
		_ => throw new ArgumentException($"The prompt kind {remote.Kind} is not known.", nameof(remote)),
	} with
	{
		// The owning project and session are identity, mapped alike in both directions.
		ProjectId = remote.ProjectId,
		SessionId = remote.SessionId,
		// The card reads the session title when it has one, and falls back to the project name.
		SessionTitle = remote.SessionTitle ?? remote.ProjectName,
	};

	/// <summary>
	/// Confirm, ask, form, consent and link replies throw when their deciding field is absent.
	/// Secret and password values pass through even when null. "openedElsewhere" is handled here
	/// because ParseAction does not accept it.
	/// </summary>
	internal static PromptReply Reply(RemoteReply reply) => reply.Kind switch
	{
		"confirm" => new ConfirmReply(reply.Confirmed ?? throw Invalid("A confirm answer needs confirmed.")),
		"ask" => new AskReply([.. (reply.Answers ?? throw Invalid("An ask answer needs answers."))
			.Select(answer => new PromptAnswer(answer.Choices ?? [], answer.Text))]),
		"form" => new FormReply(reply.FormOutcome switch
		{
			"accepted" => FormOutcome.Accepted,
			"declined" => FormOutcome.Declined,
			"cancelled" => FormOutcome.Cancelled,
			_ => throw Invalid("A form answer needs formOutcome."),
		}, reply.FormValues),
		"secret" => new SecretReply(reply.Secret),
		"consent" => new ConsentReply(reply.Consent switch
		{
			"allowVersion" => ConsentChoice.AllowVersion,
			"alwaysAllow" => ConsentChoice.AlwaysAllow,
			"decline" => ConsentChoice.Decline,
			_ => throw Invalid("A consent answer needs consent."),
		}),
		"urlAction" => new UrlActionReply(reply.UrlAction switch
		{
			"openedElsewhere" => UrlPromptAction.OpenedElsewhere,
			null => throw Invalid("A link card answer needs urlAction."),
			var action => ParseAction(action),
		}),
		"password" => new PasswordReply(reply.Password),
		_ => throw Invalid($"The answer kind {reply.Kind} is not known."),
	};

	/// <summary>
	/// A form outcome that is not Accepted or Declined is sent as "cancelled". A consent choice
	/// that is not AllowVersion or AlwaysAllow is sent as "decline".
	/// </summary>
	internal static RemoteReply Reply(PromptReply reply) => reply switch
	{
		ConfirmReply value => new RemoteReply("confirm")
		{ Confirmed = value.Confirmed },
		AskReply value => new RemoteReply("ask")
		{
			Answers = [.. value.Answers.Select(answer => new RemoteAnswer(answer.Choices, answer.Text))]
		},
		FormReply value => new RemoteReply("form")
		{
			FormOutcome = value.Outcome switch
			{
				FormOutcome.Accepted => "accepted",
				FormOutcome.Declined => "declined",
				_ => "cancelled",
			},
			FormValues = value.Values,
		},
		SecretReply value => new RemoteReply("secret") { Secret = value.Value },
		ConsentReply value => new RemoteReply("consent")
		{
			Consent = value.Choice switch
			{
				ConsentChoice.AllowVersion => "allowVersion",
				ConsentChoice.AlwaysAllow => "alwaysAllow",
				_ => "decline",
			}
		},
		UrlActionReply value => new RemoteReply("urlAction") { UrlAction = Action(value.Action) },
		PasswordReply value => new RemoteReply("password") { Password = value.Value },
		_ => throw Invalid("The answer kind is not known."),
	};

	// The prompt's title, followed by its message and questions when it has any.
	internal static string QuestionText(RemotePrompt prompt)
		=> string.Join(" ", new[] { prompt.Message }
			.Concat(prompt.Ask?.Questions.Select(question => question.Text) ?? [])
			.Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.Ordinal)) is { Length: > 0 } text
			? $"{prompt.Title}: {text}" : prompt.Title;

	/// <summary>
	/// Common sets the shared name, title, description and required flag, and each arm adds its own
	/// constraints with a with-expression. Defaults are serialized to JsonElement, so a null
	/// default stays absent.
	/// </summary>
	private static RemoteFormField Field(FormField field) => field switch
	{
		StringFormField value => Common("string", field) with
		{
			Default = Json(value.Default),
			MinLength = value.MinLength,
			MaxLength = value.MaxLength,
			Format = value.Format switch
			{
				StringFormFormat.Email => "email",
				StringFormFormat.Uri => "uri",
				StringFormFormat.Date => "date",
				StringFormFormat.DateTime => "dateTime",
				_ => null,
			},
		},
		NumberFormField value => Common("number", field) with
		{
			Default = Json(value.Default),
			Minimum = value.Minimum,
			Maximum = value.Maximum,
		},
		IntegerFormField value => Common("integer", field) with
		{
			Default = Json(value.Default),
			Minimum = value.Minimum,
			Maximum = value.Maximum,
		},
		BooleanFormField value => Common("boolean", field) with { Default = Json(value.Default) },
		ChoiceFormField value => Common("choice", field) with
		{
			Default = Json(value.Default),
			Choices = [.. value.Choices.Select(option => new RemoteFormChoice(option.Value, option.Label))],
		},
		MultipleChoiceFormField value => Common("multipleChoice", field) with
		{
			Default = Json(value.Default),
			Choices = [.. value.Choices.Select(option => new RemoteFormChoice(option.Value, option.Label))],
			MinItems = value.MinItems,
			MaxItems = value.MaxItems,
		},
		_ => throw new ArgumentException("The form field kind is not known.", nameof(field)),
	};

	/// <summary>
	/// Every arm's result gets Description and Required from the with-expression below, the inbound
	/// counterpart of Common. An unknown kind throws before that step.
	/// </summary>
	private static FormField Field(RemoteFormField field) => field.Kind switch
	{
		"string" => (FormField)new StringFormField(field.Name, field.Title)
		{
			// A missing, undefined or JSON null default becomes null, and an unrecognised format
			// string leaves Format null. For integers, the double bounds are cast to long, which
			// truncates toward zero: 2.9 becomes 2.
			Default = Value<string>(field.Default),
			MinLength = field.MinLength,
			MaxLength = field.MaxLength,
			Format = field.Format switch
			{
				"email" => StringFormFormat.Email,
				"uri" => StringFormFormat.Uri,
				"date" => StringFormFormat.Date,
				"dateTime" => StringFormFormat.DateTime,
				_ => null,
			}
		},
		"number" => new NumberFormField(field.Name, field.Title) { Default = Value<double?>(field.Default), Minimum = field.Minimum, Maximum = field.Maximum },
		"integer" => new IntegerFormField(field.Name, field.Title)
		{
			Default = Value<long?>(field.Default),
			Minimum = field.Minimum is { } minimum ? (long)minimum : null,
			Maximum = field.Maximum is { } maximum ? (long)maximum : null,
		},
		"boolean" => new BooleanFormField(field.Name, field.Title) { Default = Value<bool?>(field.Default) },
		"choice" => new ChoiceFormField(field.Name, field.Title, [.. Options(field)])
		{
			Default = Value<string>(field.Default)
		},
		"multipleChoice" => new MultipleChoiceFormField(field.Name, field.Title, [.. Options(field)])
		{
			Default = Value<List<string>>(field.Default),
			MinItems = field.MinItems,
			MaxItems = field.MaxItems,
		},
		_ => throw new ArgumentException($"The form field kind {field.Kind} is not known.", nameof(field)),
	} with
	{
		Description = field.Description,
		Required = field.Required,
	};

	/// <summary>
	/// Builds the part that every outbound field kind shares.
	/// </summary>
	private static RemoteFormField Common(string kind, FormField field)
		=> new(kind, field.Name, field.Title) { Description = field.Description, Required = field.Required };

	/// <summary>
	/// A missing choice list gives a field with no options instead of an exception.
	/// </summary>
	private static List<FormChoice> Options(RemoteFormField field)
		=> [.. (field.Choices ?? []).Select(option => new FormChoice(option.Value, option.Label))];

	private static JsonElement? Json<T>(T value)
		=> value is null ? null : JsonSerializer.SerializeToElement(value, RemoteJson.Options);

	/// <summary>
	/// Treats an absent element and a JSON null or undefined value alike and returns default. Only
	/// a real value is deserialized, so a default of 5 read as double? gives 5.0.
	/// </summary>
	private static T? Value<T>(JsonElement? value)
		=> value is not { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } element
			? default
			: JsonSerializer.Deserialize<T>(element, RemoteJson.Options);

	/// <summary>
	/// The displayed address must parse as absolute or the card is rejected. The launch address is
	/// kept only when it is absolute and uses https; otherwise it is dropped to null without an
	/// error. Unknown states read as Pending.
	/// </summary>
	private static UrlActionPrompt Link(string title, string message, RemoteUrlAction link)
	{
		if (!Uri.TryCreate(link.DisplayedUri, UriKind.Absolute, out var displayed))
			throw new ArgumentException("The link card's address is not absolute.", nameof(link));
		Uri? launch = Uri.TryCreate(link.LaunchUri, UriKind.Absolute, out var candidate)
			&& candidate.Scheme == Uri.UriSchemeHttps ? candidate : null;
		return new(title, message, displayed,
			[.. link.Actions.Select(ParseAction)],
			link.State switch
			{
				"completed" => UrlPromptState.Completed,
				"failed" => UrlPromptState.Failed,
				_ => UrlPromptState.Pending,
			})
		{ LaunchUri = launch };
	}

	/// <summary>
	/// Serializes a local link action; a value outside the five listed throws.
	/// </summary>
	private static string Action(UrlPromptAction action) => action switch
	{
		UrlPromptAction.Open => "open",
		UrlPromptAction.Cancel => "cancel",
		UrlPromptAction.Retry => "retry",
		UrlPromptAction.SignOut => "signOut",
		UrlPromptAction.OpenedElsewhere => "openedElsewhere",
		_ => throw Invalid("The link card action is not known."),
	};

	/// <summary>
	/// Reads the actions offered on a link card. It accepts four names, and "openedElsewhere" is
	/// not among them.
	/// </summary>
	private static UrlPromptAction ParseAction(string action) => action switch
	{
		"open" => UrlPromptAction.Open,
		"cancel" => UrlPromptAction.Cancel,
		"retry" => UrlPromptAction.Retry,
		"signOut" => UrlPromptAction.SignOut,
		_ => throw Invalid($"The link card action {action} is not known."),
	};

	/// <summary>
	/// Any state that is not Completed or Failed is sent as "pending".
	/// </summary>
	private static string State(UrlPromptState state) => state switch
	{
		UrlPromptState.Completed => "completed",
		UrlPromptState.Failed => "failed",
		_ => "pending",
	};

	/// <summary>
	/// Lets a switch arm dereference an optional member in one expression and throw the shared
	/// message when the member is null.
	/// </summary>
	private static T Required<T>(T? value) where T : class
		=> value is { } required ? required : throw Invalid("The prompt is missing the member its kind needs.");

	/// <summary>
	/// Returns the exception rather than throwing it, so call sites can write "throw Invalid(...)"
	/// inside switch arms and ?? expressions.
	/// </summary>
	private static ArgumentException Invalid(string message) => new(message);
}
