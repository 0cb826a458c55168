using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Goals;

/// <summary>Payload conventions shared by every goal record and patch (spec section 3.3).</summary>
internal static class GoalJson
{
    /// <summary>
    /// The limit is in UTF-8 bytes, not characters, so a 4096-byte objective passes but 4097 fails;
    /// 1366 three-byte characters (4098 bytes) also fail.
    /// </summary>
    private const int MaximumBytes = 4096;

    /// <summary>
    /// The <c>goal.set</c> and <c>goal.replace</c> 4 KiB checks, measured as UTF-8 bytes.
    /// Pure, so the boundary cases are unit-testable.
    /// </summary>
    internal static void CheckLimits(string? objective, IReadOnlyList<string>? conditions)
    {
        // A null objective passes the check.
        if (objective is not null && Encoding.UTF8.GetByteCount(objective) > MaximumBytes)
        {
            throw new GoalException("The objective is longer than 4 KiB.");
        }
        // A null list passes. Each condition is checked on its own; there is no limit on the
        // combined size.
        if (conditions is not null
            && conditions.Any(condition => Encoding.UTF8.GetByteCount(condition) > MaximumBytes))
        {
            throw new GoalException("A completion condition is longer than 4 KiB.");
        }
    }

    /// <summary>
    /// Splits payload text into clean lines: LF splitting, each line trimmed, empty lines dropped.
    /// </summary>
    internal static IReadOnlyList<string> Lines(string text) =>
        [.. text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0)];

    /// <summary>Persisted and patch JSON: web defaults, kebab-case enum names, required constructor parameters enforced.</summary>
    internal static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower, false) },
    };
}
