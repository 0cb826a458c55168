using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Base class for content that can appear in a provider-neutral item message. The LLM's job
/// is to work with the content provided and return Text or ToolCall items plus resulting
/// state deltas.
/// </summary>
public abstract record LlmAgentContent;

/// <summary>
/// Represents content passed to the LLM as plain readable text.
/// </summary>
public sealed record LlmAgentTextContent(string Text) : LlmAgentContent;

/// <summary>
/// Represents a path, file reference, or URL either returned in a tool call result, or passed
/// in by the user with their message.
///
/// Both images passed with user messages, and images from files and tools will produce an
/// ImageContent with a relevant ImageUrl.
/// </summary>
public sealed record LlmAgentImageContent(string ImageUrl) : LlmAgentContent;

/// <summary>
/// Represents a tool request to the conversation manager and its associated state. The
/// CallId and the ThreadId and TurnId relationships are important, since they allow the
/// conversation manager to pair tool requests with the turn and conversation where they
/// were requested.
///
/// Your tools do not need to interact with the LLM, just the turn and conversation
/// provider.
/// </summary>
/// <param name="ThreadId">
/// Which thread is requesting a tool call in response to a message from the user,
/// or the harness itself.
/// </param>
/// <param name="TurnId">
/// Which turn is requesting a tool call. A turn consists of the input from the harness or
/// the user, the query the LLM runs, and its associated outputs in the same message. LLMs
/// get a lot of customization around turns, so it's important to keep this association
/// so that tool calls can be paired with the appropriate turn.
/// </param>
/// <param name="CallId">
/// Multiple tool calls can be made in a single message. For example, the LLM might want to
/// run a search, check a file on disk, and run a search over a repo all at once. The CallId
/// makes sure the LLM can associate the particular tool call with one of many having been
/// run in a message.
/// </param>
public sealed record LlmAgentToolCall(
	string ThreadId,
	string TurnId,
	string CallId,
	string? Namespace,
	string Name,
	JsonElement Arguments);
