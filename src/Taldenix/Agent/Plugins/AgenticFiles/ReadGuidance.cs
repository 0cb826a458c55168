using System.Collections.Generic;
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.AgenticFiles;

// The guidance sentences this plugin offers on reading files; {0} and {1} stand for the named tools.
internal static class ReadGuidance
{
    /// <summary>
    /// The names in each clause fill {0} and {1} in order.
    /// </summary>
    public static IReadOnlyList<ToolClause> Clauses { get; } =
    [
        new("Read related ranges with {0}.", ["files_read"]),
        new("Read files with {0} or {1}, not cat, head, tail or sed -n in a shell command.", ["read", "files_read"]),
    ];
}
