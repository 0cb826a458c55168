using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Dashboard;

/// <summary>
/// What a module's light is on, together with the sentence that says why -- the
/// pairing a view should read together, so the icon can never disagree with its
/// words. Deliberately not folded into <see cref="ModuleLight"/>: the enum
/// is the rule, the line is its presentation, and each should stay retunable alone.
/// </summary>
public sealed record DashboardSwitch(ModuleLight Light, string Summary, string Reason);

/// <summary>
/// The other version a module could be pointed at instead, offered as a row action
/// rather than left for someone to find in a log. <see cref="FailedLastStart"/> is
/// what lets the row say "the new one failed" without calling the block itself a
/// failure -- most blocks are not about a crash at all.
/// </summary>
public sealed record DashboardAlternate(CandidateKey Candidate, string Origin, bool FailedLastStart)
{
    /// <summary>
    /// Whether unblocking is the whole action, as opposed to building the row again
    /// around this one version. Stated here so both the verb and the confirmation
    /// ask exactly the same question, and it can never be right about one and wrong
    /// about the other.
    /// </summary>
    public bool CanRelease { get; init; }

    /// <summary>
    /// Build, not load: taking a block off is weightless, taking a version off is
    /// not -- and the control should not be the thing that decides which.
    /// </summary>
    public string Verb => CanRelease ? "Unblock" : "Swap in";
}

/// <summary>
/// The one record a swap is performed as, so the shape is the same wherever a
/// swap comes from.
/// </summary>
public sealed record SwapRequest(string ModuleId, DashboardGroup Group, CandidateKey Candidate);

/// <summary>
/// Resolves the opaque token a swap button names back into the action it stands
/// for.
///
/// The tokens are an index built from the set on offer, not a codec, so nothing
/// parseable travels at all and the handler can only ever perform what was offered.
/// </summary>
public sealed class SwapTokens
{
    /// <summary>
    /// The unit separator is a control character, so it is unlikely to occur inside a group, id,
    /// version or location. Fields that did contain it could join into the same token as a
    /// different row.
    /// </summary>
    private const char Separator = '\u001f';

    /// <summary>
    /// Keys compare ordinally, so a token must match exactly, whatever the culture.
    /// </summary>
    private readonly ImmutableDictionary<string, SwapRequest> requests;

    /// <summary>
    /// Private, so only For and Empty create instances, and every token that resolves was minted
    /// from an offer.
    /// </summary>
    private SwapTokens(ImmutableDictionary<string, SwapRequest> requests)
        => this.requests = requests;

    /// <summary>Builds the index from the modules a render has come up with.</summary>
    public static SwapTokens For(IEnumerable<DashboardModule> modules)
        => new(modules.SelectMany(module => module.Alternates.Select(alternate => (
                Token: TokenOf(module, alternate),
                Request: new SwapRequest(module.Id, module.Group, alternate.Candidate))))
            .ToImmutableDictionary(item => item.Token, item => item.Request, StringComparer.Ordinal));

    /// <summary>
    /// The single place a token is minted. It keeps the label a user can
    /// see and the request a button can perform pointed at the same row: both are
    /// drawn from <paramref name="module"/> and from the same
    /// <paramref name="alternate"/>, so the two cannot drift apart.
    /// </summary>
    public static string TokenOf(DashboardModule module, DashboardAlternate alternate)
    {
        // A null module or alternate throws here instead of producing a token.
        ArgumentNullException.ThrowIfNull(module);
        ArgumentNullException.ThrowIfNull(alternate);

        // Source location is part of the token, so one version offered from two origins gets two
        // distinct tokens. For example, group, id, version and location join as "G␟m␟2.0␟/p".
        return string.Join(
            Separator,
            [module.Group.ToString(), module.Id, alternate.Candidate.Version, alternate.Candidate.SourceLocation]);
    }

    /// <summary>The swap a button referred to, or <c>null</c> if no offer in this set minted it.</summary>
    public SwapRequest? Resolve(string token) => requests.GetValueOrDefault(token);

    /// <summary>For callers with no set to speak of.</summary>
    public static SwapTokens Empty { get; } = new(ImmutableDictionary<string, SwapRequest>.Empty);
}
