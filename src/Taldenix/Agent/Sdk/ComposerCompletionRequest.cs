using System.Collections.Generic;

namespace Taldenix.Agent.Sdk
{
    /// <summary>
    /// A pure completion query that never invokes program actions or hooks.
    /// </summary>
    public sealed record ComposerCompletionRequest(
        ComposerScope Scope,
        string CatalogRevision,
        string EntryId,
        string ArgumentName,
        string Value,
        IReadOnlyDictionary<string, string> Arguments);
}
