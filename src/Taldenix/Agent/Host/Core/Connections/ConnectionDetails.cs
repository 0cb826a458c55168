/*
 * Turns one stored connection into a flat, ordered list of labelled text entries for display.
 * ReadAsync loads the stored connection and returns null if there is none. Otherwise it appends,
 * in a fixed order: configured fields, connection-wide capability overrides, per-model overrides,
 * learned context limits, learned model facts, and then ACP and Copilot settings. Override values
 * are read by reflection over the public properties of LlmCapabilityOverrides, which are filtered
 * once to the types the formatter understands. All numbers are formatted with the invariant
 * culture.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using System.Reflection;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// Id is built as a prefix plus model and member names. IsLearned and LearnedAt separate learned
/// values from configured ones.
/// </summary>
public sealed record ConnectionDetailEntry(
    string Id,
    string Name,
    string Value,
    bool IsLearned,
    DateTimeOffset? LearnedAt);

public sealed record ConnectionDetailsView(
    string ConnectionId,
    IReadOnlyList<ConnectionDetailEntry> Entries);

public sealed class ConnectionDetails(
    ConnectionService connections,
    ILlmLearnedModelFacts learned) : IConnectionDetailsProvider
{
    public async Task<ConnectionDetailsView?> ReadAsync(
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        // Throws for a null or whitespace id before any lookup happens.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        var stored = await connections.GetStoredAsync(
            connectionId,
            cancellationToken).ConfigureAwait(false);
        if (stored is null)
        {
            return null;
        }

        // The order of the Add calls below is the order in which entries appear.
        var entries = new List<ConnectionDetailEntry>();
        Add("id", "Connection id", stored.Id);
        Add("name", "Name", stored.DisplayName);
        Add("provider", "Provider", stored.ProviderId);
        Add("transport", "Transport", stored.Transport.ToString());
        Add("endpoint", "Endpoint", stored.Endpoint);
        Add("tested-model", "Tested model", stored.ModelId);
        Add(
            "worker-limit",
            "Background worker limit",
            Number(stored.MaximumConcurrentWorkers));
        Add("version", "Configuration version", stored.Version);

        if (stored.CapabilityOverrides is { } overrides)
        {
            foreach (var (member, value) in Overrides(overrides))
            {
                Add(
                    "capability-override:" + member,
                    "Capability override: " + Words(member),
                    value);
            }
        }

        // A null dictionary counts as empty. Keys are sorted ordinally, so the output order does
        // not depend on dictionary enumeration.
        foreach (var (model, modelOverrides) in (stored.ModelCapabilityOverrides
                     ?? new Dictionary<string, LlmCapabilityOverrides>())
                 .OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            foreach (var (member, value) in Overrides(modelOverrides))
            {
                Add(
                    "model-override:" + model + ":" + member,
                    "Model override: " + model + " " + Words(member),
                    value);
            }
        }

        foreach (var (model, limit) in (stored.LearnedContextLimits
                     ?? new Dictionary<string, long>())
                 .OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            // The time is optional, so a limit with no matching time is still listed, with a null
            // LearnedAt.
            DateTimeOffset? learnedAt = null;
            if (stored.LearnedContextLimitTimes is not null &&
                stored.LearnedContextLimitTimes.TryGetValue(model, out var value))
            {
                learnedAt = value;
            }

            // This bypasses Add, so it is never filtered. For example, a limit of 128000 becomes
            // "128,000 tokens".
            entries.Add(new(
                "learned-limit:" + model,
                "Learned context limit: " + model,
                limit.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " tokens",
                true,
                learnedAt));
        }

        // OrderBy is stable, so facts for the same model keep the order Read returned them in.
        foreach (var fact in learned.Read(connectionId).OrderBy(
                     static fact => fact.ModelId,
                     StringComparer.Ordinal))
        {
            entries.Add(new(
                "learned:" + fact.ModelId + ":" + fact.Name,
                "Learned for " + fact.ModelId + ": " + fact.Name,
                fact.Value,
                true,
                fact.LearnedAt));
        }

        if (stored.Acp is { } acp)
        {
            Add("acp-protocol-version", "ACP protocol version", Number(acp.ProtocolVersion));
        }

        if (stored.Copilot is { } copilot)
        {
            Add(
                "copilot-endpoint-mode",
                "Copilot endpoint mode",
                copilot.EndpointMode.ToString());
            Add(
                "copilot-required-sdk",
                "Copilot required SDK",
                copilot.RequiredSdkVersion);
        }

        return new ConnectionDetailsView(connectionId, entries);

        // The local function captures entries. It drops null or empty values, so unset fields
        // produce no entry, and it marks every entry it adds as not learned.
        void Add(string id, string name, string? value)
        {
            if (string.IsNullOrEmpty(value)) return;
            entries.Add(new(id, name, value, false, null));
        }
    }

    /// <summary>
    /// Computed once for the type. Only properties whose declared type passes IsShown are kept.
    /// </summary>
    private static readonly PropertyInfo[] OverrideMembers = typeof(LlmCapabilityOverrides)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(static member => IsShown(member.PropertyType))
        .ToArray();

    private static IEnumerable<(string Name, string Value)> Overrides(
        LlmCapabilityOverrides overrides)
    {
        foreach (var member in OverrideMembers)
        {
            // Boxing an int? that has a value gives a boxed int, which the int pattern matches. A
            // null value falls through to the discard and is skipped. An empty level set joins to
            // "", which is yielded here and then dropped by Add.
            var raw = member.GetValue(overrides);
            var value = raw switch
            {
                InferenceSupport support => support.ToString(),
                int number => Number(number),
                long number => Number(number),
                IReadOnlySet<LlmReasoningLevel> levels => string.Join(
                    ", ",
                    levels.Order()),
                _ => null
            };
            if (value is not null) yield return (member.Name, value);
        }
    }

    private static bool IsShown(Type type) =>
        type == typeof(InferenceSupport?) ||
        type == typeof(int?) ||
        type == typeof(long?) ||
        type == typeof(IReadOnlySet<LlmReasoningLevel>);

    /// <summary>
    /// The int? and int values from the override properties widen to long here.
    /// </summary>
    private static string Number(long value) => value.ToString(
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Puts a space before each uppercase letter after the first and lowercases it, while the first
    /// character is kept as is. For example, "MaxOutputTokens" becomes "Max output tokens".
    /// </summary>
    private static string Words(string member)
    {
        var words = new System.Text.StringBuilder(member.Length + 8);
        for (var index = 0; index < member.Length; index++)
        {
            var character = member[index];
            if (index > 0 && char.IsUpper(character))
            {
                words.Append(' ');
            }
            words.Append(index > 0 ? char.ToLowerInvariant(character) : character);
        }
        return words.ToString();
    }
}
