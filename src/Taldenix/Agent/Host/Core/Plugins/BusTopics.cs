using System.Text.RegularExpressions;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The fixed vocabulary and wildcard rule of the topic bus.</summary>
public static partial class BusTopics
{
    /// <summary>A topic segment, lower-case letters, digits and single hyphens.</summary>
    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex Segment();

    /// <summary>The publisher of every topic the host publishes itself.</summary>
    public const string ApplicationPublisher = "agent-ds";

    /// <summary>The formats the host itself renders.</summary>
    public static IReadOnlySet<string> BuiltInFormats { get; } = new HashSet<string>(["text", "markdown"], StringComparer.Ordinal);

    /// <summary>The default lifetime on the bus.</summary>
    public static TimeSpan DefaultLifetime { get; } = TimeSpan.FromSeconds(60);

    /// <summary>The largest accepted payload of a published event.</summary>
    public const int MaximumPayloadBytes = 1048576;

    /// <summary>Whether <paramref name="value"/> is one topic segment.</summary>
    public static bool IsSegment(string value) => value is not null && Segment().IsMatch(value);

    /// <summary>Whether a filter names a topic.</summary>
    /// <remarks>A <c>+</c> segment matches any one segment; a <c>#</c> segment matches whatever
    /// follows. Everything else is an exact segment.</remarks>
    public static bool Matches(string filter, string topic)
    {
        // Splitting keeps empty segments, so "a//b" has three segments and an empty filter segment
        // only matches an empty topic segment.
        var filterSegments = filter.Split('/');
        var topicSegments = topic.Split('/');
        for (var index = 0; index < filterSegments.Length; index++)
        {
            var expected = filterSegments[index];
            // A "#" anywhere in the filter matches everything after it, including no further
            // segments: "app/#" matches "app" as well as "app/x/y".
            if (expected == "#")
            {
                return true;
            }

            // A filter longer than the topic fails here, before reading past the topic's last
            // segment.
            if (index >= topicSegments.Length || (expected != "+" && expected != topicSegments[index]))
            {
                return false;
            }
        }

        // Without a "#", the counts must agree: "a/+" matches "a/b" but not "a/b/c".
        return filterSegments.Length == topicSegments.Length;
    }

    /// <summary>Throws when <paramref name="filter"/> is not a topic filter.</summary>
    public static void ValidateFilter(string filter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filter);
        var segments = filter.Split('/');
        for (var index = 0; index < segments.Length; index++)
        {
            var segment = segments[index];
            var isLast = index == segments.Length - 1;
            // "#" counts as a wildcard only in the last segment; elsewhere it falls through to the
            // segment check and is rejected.
            var isWildcard = segment == "+" || (segment == "#" && isLast);
            // The first segment is the publisher, which is a plugin ID or the host's own publisher
            // name; the other segments use the segment syntax.
            var isPublisher = index == 0 ? PluginIdSyntax.IsValid(segment) || segment == ApplicationPublisher : IsSegment(segment);
            if (!isWildcard && !isPublisher)
            {
                throw new ArgumentException(
                    $"Topic filter segment '{segment}' is not a feature ID, a topic segment, + or a final #.",
                    nameof(filter));
            }
        }

        // A full filter has exactly four segments; a shorter one must end in "#", so "p/#" passes
        // and "p/a/b" fails.
        if (segments.Length > 4 || (segments.Length < 4 && segments[^1] != "#"))
        {
            throw new ArgumentException("A topic filter has four segments, or ends in # to match the rest.", nameof(filter));
        }
    }
}
