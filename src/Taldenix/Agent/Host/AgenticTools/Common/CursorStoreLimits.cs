namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>The resource limits enforced by one Host-owned continuation store.</summary>
/// <param name="PerOwner">The maximum retained continuations for one owner.</param>
/// <param name="BytesPerGeneration">The public recursive byte estimate based only on the owner's stored
/// continuation state, never on the page requested by the current call.</param>
/// <param name="IdleExpiry">The maximum time a continuation may remain without successful use.</param>
public sealed record CursorStoreLimits(int PerOwner, long BytesPerGeneration, TimeSpan IdleExpiry)
{
    /// <summary>Sixteen retained continuations per owner, 64 MiB of owner-state estimate and ten idle minutes.</summary>
    public static CursorStoreLimits Default { get; } = new(16, 64L * 1024 * 1024, TimeSpan.FromMinutes(10));
}
