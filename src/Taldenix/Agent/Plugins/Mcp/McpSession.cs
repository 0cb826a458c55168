using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// One operation a tool call started against a server, which server requests may block on. It owns no
/// request id: the id on the wire may change between exchanges while <see cref="Context"/> stays the same,
/// so <see cref="Bind"/> points it at whichever exchange currently holds it open.
/// </summary>
internal sealed class McpOperation
{
	/// <summary>
	/// Never disposed here; End still tolerates disposal so a second End, or one racing a disposal,
	/// does not throw.
	/// </summary>
	private readonly CancellationTokenSource ended = new();
	private long requestId;

	internal McpOperation(string method, AgentToolExecutionContext context)
	{
		Method = method;
		Context = context;
		// Captured once, so the token stays valid for callers even after End has cancelled its
		// source.
		Cancellation = ended.Token;
	}

	internal string Method { get; }

	/// <summary>The tool execution context the operation belongs to.</summary>
	internal AgentToolExecutionContext Context { get; }

	/// <summary>Ends when the operation is ended.</summary>
	internal CancellationToken Cancellation { get; }

	/// <summary>The request this operation is currently answering, zero while it is between exchanges.</summary>
	internal long RequestId => Interlocked.Read(ref requestId);

	/// <summary>
	/// Points the operation at the exchange now holding it open, or releases it with zero.
	/// </summary>
	internal void Bind(long id) => Interlocked.Exchange(ref requestId, id);

	/// <summary>
	/// Ends the operation entirely, cancelling <see cref="Cancellation"/>.
	/// </summary>
	internal void End()
	{
		try
		{
			ended.Cancel();
		}
		catch (ObjectDisposedException)
		{
			//Already disposed, so there is nothing left to cancel.
		}
	}
}

/// <summary>
/// A request the server sent to this client, with the operation blocked on it, if any.
/// <c>sampling/createMessage</c> and <c>elicitation/create</c> both arrive this way.
/// </summary>
internal sealed record McpServerRequest(
	string Method,
	JsonElement Parameters,
	McpOperation? Operation,
	string ProtocolVersion = "");

/// <summary>
/// The client's answer to a server request: either a result whose shape the method defines, or a
/// JSON-RPC error code and message. <see cref="LocalFailure"/> carries the local fault behind an
/// internal error and is not part of the error itself.
/// </summary>
internal sealed record McpServerReply(
	object? Result,
	int Code = 0,
	string? Message = null,
	string? LocalFailure = null)
{
	internal static McpServerReply Error(int code, string message) => new(null, code, message);

	/// <summary>
	/// Only Message decides failure, so an error built with a zero code still counts as failed.
	/// </summary>
	internal bool Failed => Message is not null;
}

/// <summary>
/// Thrown by a server request handler to answer with a specific JSON-RPC error.
/// </summary>
internal sealed class McpRequestException(int code, string message) : Exception(message)
{
	internal int Code { get; } = code;
}

/// <summary>
/// Server-initiated requests and notifications this client answers. Matching is exact. A request with no
/// handler answers <c>-32601</c>, and a handler fault answers <c>-32603</c> rather than going unanswered.
/// </summary>
internal sealed class McpClientRequests
{
	/// <summary>
	/// <a href="https://modelcontextprotocol.io/specification/latest/client/roots">roots/list</a> asks the
	/// client for the filesystem locations a server may work on. It needs no operation.
	/// </summary>
	internal const string RootsList = "roots/list";

	/// <summary>
	/// <a href="https://github.com/modelcontextprotocol/modelcontextprotocol/blob/main/docs/specification/2025-06-18/client/sampling.mdx">sampling/createMessage</a>
	/// requires the operation blocked on it.
	/// </summary>
	internal const string SamplingCreateMessage = "sampling/createMessage";

	/// <summary>
	/// <a href="https://modelcontextprotocol.io/specification/latest/client/elicitation#creating-elicitation-requests">elicitation/create</a>
	/// asks the user a question and requires the operation blocked on it.
	/// </summary>
	internal const string ElicitationCreate = "elicitation/create";

	/// <summary>
	/// <a href="https://www.jsonrpc.org/specification#error_object">-32600 invalid request</a>: a request
	/// that needs an operation but has none.
	/// </summary>
	internal const int InvalidRequest = -32600;

	/// <summary>
	/// <a href="https://www.jsonrpc.org/specification#error_object">-32601</a> for a method this client has
	/// no handler for.
	/// </summary>
	internal const int MethodNotFound = -32601;

	/// <summary>
	/// <a href="https://www.jsonrpc.org/specification#error_object">-32602</a> invalid params.
	/// </summary>
	internal const int InvalidParams = -32602;

	/// <summary>
	/// <a href="https://www.jsonrpc.org/specification#error_object">-32603</a> for the client failing to
	/// fulfil a request it accepted, so the server is not left holding the round trip open.
	/// </summary>
	internal const int InternalError = -32603;

	private readonly Dictionary<string, McpServerRequestHandler> handlers = new(StringComparer.Ordinal);
	private readonly Dictionary<string, Action<JsonElement>> notifications = new(StringComparer.Ordinal);
	private Func<JsonElement, string, int>? urlElicitationRequired;

	internal McpClientRequests(McpClientCapabilities capabilities, McpRoots? roots = null)
	{
		Capabilities = capabilities;

		//The server reads the client's roots capability to decide whether to ask with roots/list, so
		//declaring it and never answering would leave the server waiting. The declaration and the
		//enumeration travel together or not at all.
		if (capabilities.Roots && roots is not null)
			handlers[RootsList] = roots.HandleAsync;

	}

	/// <summary>What this client declared in <c>initialize</c>.</summary>
	internal McpClientCapabilities Capabilities { get; }

	internal McpClientRequests Handle(string method, McpServerRequestHandler handler)
	{
		// A later registration for the same method replaces the earlier one, including the
		// roots/list handler set in the constructor.
		handlers[method] = handler;
		return this;
	}

	/// <summary>
	/// Subscribes to a server notification. A notification with no subscription is dropped.
	/// </summary>
	internal McpClientRequests OnNotification(string method, Action<JsonElement> handler)
	{
		notifications[method] = handler;
		return this;
	}

	internal void Notify(string method, JsonElement parameters)
	{
		// A notification with no subscription is dropped silently; a handler's exception is not
		// caught here and reaches the caller.
		if (notifications.TryGetValue(method, out Action<JsonElement>? handler))
			handler(parameters);
	}

	/// <summary>
	/// Sets the handler for URL elicitations a server reports as required, given the error data and the
	/// protocol version.
	/// </summary>
	internal McpClientRequests OnUrlElicitationRequired(Func<JsonElement, string, int> handler)
	{
		urlElicitationRequired = handler;
		return this;
	}

	/// <summary>
	/// Passes the URL elicitations carried by a failure to the registered handler, answering zero when
	/// none is registered.
	/// </summary>
	internal int UrlElicitationRequired(JsonElement data, string protocolVersion) =>
		urlElicitationRequired?.Invoke(data, protocolVersion) ?? 0;

	/// <summary>Methods that must be tied to the operation waiting on them.</summary>
	internal static bool RequiresOperation(string method) =>
		method == SamplingCreateMessage || method == ElicitationCreate;

	/// <summary>
	/// Answers a server request, replying <c>-32601</c> when nothing handles it and <c>-32603</c> when the
	/// handler faults rather than abandoning a round trip the server is blocked on. Cancellation propagates
	/// instead of answering.
	/// </summary>
	internal async Task<McpServerReply> DispatchAsync(McpServerRequest request, CancellationToken cancellationToken)
	{
		if (!handlers.TryGetValue(request.Method, out McpServerRequestHandler? handler))
			return McpServerReply.Error(MethodNotFound, "Method not found");

		// The method lookup runs first, so a sampling or elicitation request with no registered
		// handler answers -32601 even when it also lacks an operation.
		if (RequiresOperation(request.Method) && request.Operation is null)
			return McpServerReply.Error(InvalidRequest, $"The {request.Method} request has no associated operation.");

		try
		{
			return new McpServerReply(await handler(request, cancellationToken).ConfigureAwait(false));
		}
		catch (McpRequestException rejection)
		{
			return McpServerReply.Error(rejection.Code, rejection.Message);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Only a cancellation of this dispatch's own token propagates; an
			// OperationCanceledException raised while that token is still live, for example from
			// the handler's own sources, falls through and is answered as an internal error
			// instead.
			throw;
		}
		catch (Exception failure)
		{
			// The server sees only the generic code and message; the exception type and text stay
			// local in LocalFailure, since Failed looks at Message alone and LocalFailure is not
			// part of the error.
			return McpServerReply.Error(InternalError, "Internal error") with
			{
				LocalFailure = $"({failure.GetType().Name}): {failure.Message}",
			};
		}
	}
}

/// <summary>
/// One entry of <a href="https://modelcontextprotocol.io/specification/latest/client/roots#rootslist">roots/list</a>:
/// an absolute <c>file://</c> URI and a display name.
/// </summary>
internal sealed record McpRoot(string Uri, string Name);

/// <summary>
/// The client's filesystem roots, built from the file scope of the owning conversation: its working
/// directory followed by its approved roots.
/// </summary>
internal sealed class McpRoots(
	IFileAccess files,
	ISessionManager sessions,
	ConversationOwner owner)
{
	private readonly object gate = new();
	private IReadOnlyList<McpRoot>? last;

	/// <summary>
	/// The current roots, each at most once, remembered as the last list read. A missing session or
	/// scope, or one that cannot be read, yields no roots rather than an error.
	/// </summary>
	internal async Task<IReadOnlyList<McpRoot>> ListAsync(CancellationToken cancellationToken)
	{
		IReadOnlyList<McpRoot> roots = await ReadAsync(cancellationToken).ConfigureAwait(false);

		// Only the assignment is locked; two overlapping reads may finish in either order, and
		// whichever stores last becomes the baseline for RefreshAsync.
		lock (gate)
			last = roots;

		return roots;
	}

	/// <summary>
	/// Reads the roots again and reports whether they differ from the last list read. Before any list has
	/// been read, nothing counts as changed.
	/// </summary>
	internal async Task<bool> RefreshAsync(CancellationToken cancellationToken)
	{
		IReadOnlyList<McpRoot> roots = await ReadAsync(cancellationToken).ConfigureAwait(false);

		lock (gate)
		{
			// The first read leaves last null, so it never reports a change even when the roots
			// are not empty; after that, records compare by Uri and Name in order, so a reordering
			// alone counts as a change.
			bool changed = last is not null && !last.SequenceEqual(roots);
			last = roots;

			return changed;
		}
	}

	/// <summary>
	/// Answers <c>roots/list</c> with the current roots, each as a URI and a name.
	/// </summary>
	internal async Task<object?> HandleAsync(McpServerRequest request, CancellationToken cancellationToken)
	{
		var listed = (await ListAsync(cancellationToken).ConfigureAwait(false))
			.Select(root => new { uri = root.Uri, name = root.Name })
			.ToArray();

		// Lowercase member names are used so the serialized result carries the uri and name keys
		// roots/list expects.
		return new { roots = listed };
	}

	private async Task<IReadOnlyList<McpRoot>> ReadAsync(CancellationToken cancellationToken)
	{
		FileScopeSnapshot snapshot;

		try
		{
			SessionSnapshot? descriptor =
				await sessions.GetSessionAsync(owner.Id, cancellationToken).ConfigureAwait(false);
			if (descriptor is null)
				return [];

			// A worker conversation reads its file scope through a different accessor than an
			// ordinary session, both keyed by the owner's id.
			IFileScope? scope = descriptor.Kind is ConversationKind.Worker
				? await files.ForWorkerAsync(owner.Id, cancellationToken).ConfigureAwait(false)
				: await files.ForSessionAsync(owner.Id, cancellationToken).ConfigureAwait(false);
			if (scope is null)
				return [];

			snapshot = await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception failure) when (failure is ObjectDisposedException or InvalidOperationException
			or UnauthorizedAccessException or KeyNotFoundException)
		{
			return [];
		}

		return Compose(snapshot);
	}

	/// <summary>
	/// The working directory followed by every approved root, each mapped to a <c>file://</c> URI and named
	/// by its own folder, or by the whole path when it has no folder name. Paths that are empty or not fully
	/// qualified are left out, and a URI already listed is not listed again.
	/// </summary>
	internal static IReadOnlyList<McpRoot> Compose(FileScopeSnapshot snapshot)
	{
		List<McpRoot> composed = [];
		HashSet<string> seen = new(StringComparer.Ordinal);

		// The working directory goes first so that, when it also appears among the approved roots,
		// the duplicate dropped is the later one and the order stays working directory first.
		foreach (string value in new[] { snapshot.WorkingDirectory }.Concat(snapshot.Roots.Select(root => root.Path)))
		{
			// Relative paths are skipped because they would resolve against the process's current
			// directory rather than the conversation's.
			if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))
				continue;

			// Trimming the trailing separator makes "C:\work\" and "C:\work" give the same URI, so
			// the seen set catches them as one; a filesystem root such as "C:\" or "/" keeps its
			// separator.
			string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));

			string uri = new Uri(path, UriKind.Absolute).AbsoluteUri;
			if (!seen.Add(uri))
				continue;

			// A filesystem root has no file name, so it falls back to the whole path as its
			// display name.
			string name = Path.GetFileName(path);
			composed.Add(new McpRoot(uri, name.Length == 0 ? path : name));
		}

		return composed;
	}
}

/// <summary>
/// The server's
/// <a href="https://github.com/modelcontextprotocol/modelcontextprotocol/blob/main/docs/specification/2025-06-18/server/utilities/completion.mdx">completion/complete</a>
/// answer for one argument of one prompt or one resource template. The specification
/// <a href="https://modelcontextprotocol.io/specification/latest/server/utilities/completion">allows at most 100</a>
/// suggestions and defaults <c>hasMore</c> to false when omitted, so the shape carries both rather than leaving
/// truncation implicit.
///
/// Every way the answer can be absent is named by <see cref="McpCompletionStatus"/> instead of a JSON-RPC error.
/// </summary>
internal sealed record McpCompletionResult(
	McpCompletionStatus Status,
	IReadOnlyList<string> Values,
	bool HasMore,
	string? Message = null)
{
	/// <summary>An answer naming nothing, for every failure along the way to one.</summary>
	internal static McpCompletionResult Empty(McpCompletionStatus status, string? message = null) =>
		new(status, [], false, message);
}
