/*
 * Pairs a read-only list of completion values with a HasMore flag.
 */
using System.Collections.Generic;

namespace Taldenix.Agent.Sdk
{
    public sealed record ComposerCompletion(IReadOnlyList<string> Values, bool HasMore);
}
