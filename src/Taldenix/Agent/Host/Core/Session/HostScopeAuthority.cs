using Taldenix.Agent.Sdk;
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// One coherent filesystem+execution scope. The two halves are stored and returned together:
/// because the fields are init-only and the collections immutable, an atomic snapshot exchange
/// is a pointer publish and a reader can never observe a half-updated scope pairing.
/// </summary>
internal sealed record HostScopeAuthorityValue(FileScopeSnapshot Files, ExecutionPolicy Policy)
{
    /// <summary>
    /// Defaults to empty, so an unset value compares equal to an explicit empty list.
    /// </summary>
    public ImmutableArray<string> AttachedReads { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>
    /// Identity of the authority payload: same resolved roots, the resolved
    /// write/managed/read permission basis (verbatim path lists included), the remaining
    /// scope and policy values, and the attached read grants.
    /// </summary>
    internal bool SameAuthority(HostScopeAuthorityValue other)
    {
        // Record equality compares arrays by reference, so each list is swapped in from the other
        // side and then compared element by element; order matters.
        return AttachedReads.SequenceEqual(other.AttachedReads)
            && (Files with { Roots = other.Files.Roots }) == other.Files
            && Files.Roots.SequenceEqual(other.Files.Roots)
            && (Policy with
            {
                WritableRoots = other.Policy.WritableRoots,
                ReadableRoots = other.Policy.ReadableRoots,
                ManagedWritableRoots = other.Policy.ManagedWritableRoots,
                WriteDeniedRoots = other.Policy.WriteDeniedRoots,
            }) == other.Policy
            && Policy.WritableRoots.SequenceEqual(other.Policy.WritableRoots)
            && Policy.WriteDeniedRoots.SequenceEqual(other.Policy.WriteDeniedRoots)
            && Policy.ManagedWritableRoots.SequenceEqual(other.Policy.ManagedWritableRoots)
            && Policy.ReadableRoots is null == (other.Policy.ReadableRoots is null)
            && (Policy.ReadableRoots is null
                || other.Policy.ReadableRoots!.SequenceEqual(Policy.ReadableRoots));
    }

    /// <summary>
    /// Takes the published compound by pointer and severs every caller-owned list, so a
    /// caller that later rebinds the lists it handed in cannot widen the resolved
    /// permission basis after the fact.
    /// </summary>
    internal HostScopeAuthorityValue Copy()
    {
        ArgumentNullException.ThrowIfNull(Files);
        ArgumentNullException.ThrowIfNull(Policy);
        // The file mode must match the policy mode, and both enums must hold defined values,
        // before any copy is made.
        if (!Enum.IsDefined(Files.Mode)
            || Files.Mode != Policy.Mode
            || !Enum.IsDefined(Policy.SandboxLevel))
        {
            throw new ArgumentException("Scope authority has inconsistent permission modes.");
        }

        // Lists are copied into new immutable arrays so the result shares no list with the
        // caller's inputs.
        FileScopeSnapshot files = Files with
        {
            Roots = ImmutableArray.ToImmutableArray(Files.Roots),
        };
        ExecutionPolicy policy = Policy with
        {
            WritableRoots = ImmutableArray.ToImmutableArray(Policy.WritableRoots),
            ReadableRoots = Policy.ReadableRoots is null
                ? null : ImmutableArray.ToImmutableArray(Policy.ReadableRoots),
            ManagedWritableRoots = ImmutableArray.ToImmutableArray(Policy.ManagedWritableRoots),
            WriteDeniedRoots = ImmutableArray.ToImmutableArray(Policy.WriteDeniedRoots),
        };
        // The attached reads are reused as is, since an immutable array cannot be changed
        // afterwards.
        return new HostScopeAuthorityValue(files, policy) { AttachedReads = AttachedReads };
    }
}

/// <summary>
/// The scope of every target an attached grant can reach, republished as a single pointer.
/// Readers never see an entry replaced and another left behind from the old attachment.
/// </summary>
internal sealed record HostScopeAuthoritySnapshot(
    ImmutableDictionary<HostScopeTarget, HostScopeAuthorityValue> Scopes);
