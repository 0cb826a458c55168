using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Common request envelope for account-scoped session operations. AccountKey is
/// the Taldenix n-gram text the caller searches with — the caller hashes it
/// and demands session.read for <c>password.hmac.&lt;hash&gt;</c>; the plaintext never
/// goes on the wire. TxId is optional explicit correlation; when omitted,
/// MassTransit's conversation/correlation identifier is used and echoed back
/// on the reply.
/// </summary>
public sealed record SessionRequest<T>(string AccountKey, T Arguments)
{
    /// <summary>
    /// Null defers correlation to the transport's conversation or correlation id, which the reply
    /// echoes back.
    /// </summary>
    public Guid? TxId { get; init; }
}
