/*
 * Immutable data records for sessions and their workers, with value equality and no behaviour of
 * their own.
 */
namespace Taldenix.Agent.Remote;

using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

/// <summary>
/// ArchivedSource lies outside the positional parameters, so it can only be set through an object
/// initializer or a with-expression; Model defaults to null.
/// </summary>
public sealed record RemoteSessionState(Guid Id, Guid ProjectId, string Title, bool Busy, string Mode, RemoteModelRoute? Model = null) {
	public RemoteArchivedSource? ArchivedSource { get; init; }
}

public sealed record RemoteSessionChange(Guid SessionId, string Title, string Mode, RemoteModelRoute? Model);

public sealed record RemoteSessionStopped(string Status, string Diagnostic);

public sealed record RemoteWorkersList(Guid SessionId);

public sealed record RemoteWorkers(IReadOnlyList<RemoteWorker> Workers);

/// <summary>
/// Ended and Outcome default to null, so a worker can be created without them.
/// </summary>
public sealed record RemoteWorker(Guid Id,string Name,string Task,string Status,string Model,DateTimeOffset Created,DateTimeOffset? Ended=null,string? Outcome=null);

/// <summary>
/// Name and Model default to null when omitted.
/// </summary>
public sealed record RemoteWorkerStart(Guid SessionId,string Task,string? Name=null,RemoteModelRoute? Model=null);
