using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>One validated queued input to return as a tool result to the waiting caller.</summary>
public sealed record PendingToolReturn(Guid InputId, Guid ClaimId, string Text)
{
    /// <summary>
    /// Always set through the initializer; the default exists only to satisfy nullability.
    /// </summary>
    public PeerMessageView Peer { get; init; } = null!;
}
