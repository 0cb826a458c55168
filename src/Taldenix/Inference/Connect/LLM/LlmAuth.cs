/*
 * Validates the environment names and entries used to launch an agent runtime, and checks the
 * transport, attempt identity and enum values it receives. Environment snapshots the caller's list
 * through CallerData.List and then checks each entry in order. It rejects a blank name, a name
 * containing '=' or NUL, a repeated name, or a value containing NUL. It returns the snapshot
 * unchanged when every entry passes.
 */
using System.Collections.Frozen;

namespace Taldenix.Inference.Connect.LLM;

internal static class RuntimeAuthData
{
    internal static FrozenSet<string> Names(IReadOnlySet<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        return names.Select(Name).ToFrozenSet(StringComparer.Ordinal);
    }

    private static string Name(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // In an environment block '=' separates a name from its value and NUL ends an entry, so
        // either character would split the name.
        if (name.Contains('=') || name.Contains('\0'))
        {
            throw new ArgumentException("An environment name is malformed.", nameof(name));
        }

        return name;
    }

    internal static IReadOnlyList<LlmAgentEnvironmentVariable> Environment(IReadOnlyList<LlmAgentEnvironmentVariable> values)
    {
        var snapshot = CallerData.List(values);
        // Duplicate detection follows the platform: on Windows "Path" and "PATH" count as the same
        // name and are rejected, while elsewhere both are allowed.
        var names = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var variable in snapshot)
        {
            if (!names.Add(Name(variable.Name)) || variable.Value.Contains('\0'))
            {
                throw new ArgumentException("Explicit environment entries must have distinct names and valid values.", nameof(values));
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Only these two transports pass, and any other member or undefined cast value throws.
    /// </summary>
    internal static LlmTransport Transport(LlmTransport value) => value is LlmTransport.GitHubCopilot or LlmTransport.AgentClientProtocol ? value : throw new ArgumentOutOfRangeException(nameof(value));
    internal static Guid Attempt(Guid value) => value != Guid.Empty ? value : throw new ArgumentException("A login attempt identity is required.", nameof(value));

    /// <summary>
    /// Enum.IsDefined rejects numeric casts with no named member, such as an out-of-range integer
    /// cast to LlmAzureCloud.
    /// </summary>
    internal static T Defined<T>(T value) where T : struct, Enum => Enum.IsDefined(value) ? value : throw new ArgumentOutOfRangeException(nameof(value));
}

/// <summary>One mutually consistent transcript snapshot and continuation cursor.</summary>
public sealed record LlmTranscriptPage(IReadOnlyList<LlmAgentContextEntry> Entries, string NextCursor);
