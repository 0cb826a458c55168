/*
 * Declares positional records for secret, consent and URL-action data, a reply record whose
 * optional properties carry answer values, and sign-in messages that each hold a Guid FlowId.
 */
using System.Text.Json;

namespace Taldenix.Agent.Remote
{
	public sealed record RemoteSecret(string Key);
	public sealed record RemoteConsent(string Subject, string Fingerprint, bool Reconsider);
	public sealed record RemoteUrlAction(string DisplayedUri, string LaunchUri, System.Collections.Generic.IReadOnlyList<string> Actions, string State);

	/// <summary>
	/// Only Kind is set by the constructor; every other property stays null unless given in an
	/// object initializer, so readers must check for null.
	/// </summary>
	public sealed record RemoteReply(string Kind)
	{
		public bool? Confirmed { get; init; }
		public System.Collections.Generic.IReadOnlyList<RemoteAnswer>? Answers { get; init; }
		public string? FormOutcome { get; init; }
		/// <summary>
		/// Form values stay raw JsonElement objects, so each consumer parses its own fields.
		/// </summary>
		public System.Collections.Generic.IReadOnlyDictionary<string, JsonElement>? FormValues { get; init; }
		public string? Secret { get; init; }
		public string? Consent { get; init; }
		public string? UrlAction { get; init; }
		public string? Password { get; init; }
	}

	public sealed record RemoteAnswer(System.Collections.Generic.IReadOnlyList<string> Choices, string Text);

	/// <summary>
	/// Records compare by value, so two messages with the same FlowId are equal.
	/// </summary>
	public sealed record RemoteSignInStarted(System.Guid FlowId);
	public sealed record RemoteSignInOpen(System.Guid FlowId, string Uri);
	public sealed record RemoteSignInCancel(System.Guid FlowId);
}
