using System.Collections.Generic;

namespace Taldenix.Agent.Sdk
{
    /// <summary>
    /// A composer pointer submitted by a host without the selected entry's trust.
    /// The host revalidates the catalog and draft revision before any activation.
    /// </summary>
    public sealed record ComposerInvocation(
        ComposerScope Scope,
        string CatalogRevision,
        string EntryId,
        IReadOnlyDictionary<string, string> Arguments,
        long DraftRevision);
}
