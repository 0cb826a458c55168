/*
 * Immutable records shaped for System.Text.Json cover a refresh request, an account view, paged
 * account rows with cursors, change batches, a revision-carrying action request and an error body
 * that may embed a row.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.OAuthBroker.Client;

public sealed record AuthRefreshRequest(string RefreshToken);

/// <summary>
/// Because Label is JsonRequired, deserialization throws a JsonException when the payload lacks it.
/// </summary>
public sealed record AccountView(
	string BrokerInstanceId,
	string AccountId,
	string ApplicationId,
	AccountStatus Status,
	IReadOnlyList<string> Roles,
	DateTimeOffset ExpiresAt,
	[property: JsonRequired] string Label);

public sealed record AccountRow(
	string AccountId,
	string Provider,
	string Label,
	AccountStatus Status,
	bool Administrator,
	long Revision,
	DateTimeOffset CreatedAt);

public sealed record AccountPage(
	string SnapshotId,
	IReadOnlyList<AccountRow> Accounts,
	string NextPage,
	string ChangeCursor);

public sealed record AccountChanges(IReadOnlyList<AccountRow> Accounts, string NextCursor);

public sealed record AccountActionRequest(long ExpectedRevision);

/// <summary>
/// Account is left out of serialized output when null.
/// </summary>
public sealed record BrokerErrorResponse(
	string Error,
	string Message,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AccountRow? Account = null);
