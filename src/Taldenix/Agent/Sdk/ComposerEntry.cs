using System.Collections.Generic;

namespace Taldenix.Agent.Sdk
{
    /// <summary>
    /// A read-only command-composer entry for the current catalog revision.
    /// </summary>
    public sealed record ComposerEntry(string Id, IReadOnlyList<string> Words, string Description, IReadOnlyList<ComposerArgument> Arguments)
    {
        /// <summary>
        /// Optional and separate from Arguments; null means the entry takes no free-text argument
        /// beyond its named ones.
        /// </summary>
        public ComposerArgument? TextArgument { get; init; }
    }
}
