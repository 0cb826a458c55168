using System;
using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>Owner-id argument.</summary>
public sealed record OwnerArguments(Guid OwnerId);

/// <summary>Owner-id plus a caller-supplied notice.</summary>
public sealed record ClearHistoryArguments(Guid OwnerId, string Notice);

/// <summary>Id list argument.</summary>
public sealed record IdsArguments(IReadOnlyList<Guid> Ids);

/// <summary>Pairs an owner-id with an id list.</summary>
public sealed record OwnerIdsArguments(Guid OwnerId, IReadOnlyList<Guid> Ids);

/// <summary>Plugin-id argument.</summary>
public sealed record PluginArguments(string PluginId);

/// <summary>Application-source argument for opening a session.</summary>
public sealed record OpenArguments(Guid ApplicationSourceId);

/// <summary>Reply carrying the opened store id.</summary>
public sealed record OpenResult(Guid StoreId);

/// <summary>Transaction id reply.</summary>
public sealed record TransactionResult(Guid TxId);

/// <summary>Transaction-id argument.</summary>
public sealed record TransactionArguments(Guid TxId);

/// <summary>
/// A stored session row paired with its worker turns.
/// </summary>
public sealed record StoredSessionDto(SessionRowDto Row, IReadOnlyList<WorkerTurnRowDto> Turns);

/// <summary>
/// A stored session paired with its owning project's row.
/// </summary>
public sealed record SessionWithProject(StoredSessionDto Session, ProjectRowDto Project);

/// <summary>
/// Reply carrying a list of stored sessions.
/// </summary>
public sealed record SessionList(IReadOnlyList<StoredSessionDto> Sessions);
