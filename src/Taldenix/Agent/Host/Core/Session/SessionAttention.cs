using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Plugins;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Attention state of a session and the level it maps to.
/// </summary>
public sealed record SessionAttention(
    bool OpenQuestion,
    bool HasUnread,
    bool Busy)
{
    /// <summary>
    /// An open question outranks unread output. Busy does not affect the level.
    /// </summary>
    public Attention Level =>
        OpenQuestion
            ? (HasUnread ? Attention.RequestUnseen
                : Attention.RequestSeen)
            : HasUnread ? Attention.Output : Attention.Dim;
}

/// <summary>
/// Sequence-ordered evidence of whether a session has an open question.
/// </summary>
public sealed record SessionAttentionEvidence(
    long Sequence,
    bool OpenQuestion);
