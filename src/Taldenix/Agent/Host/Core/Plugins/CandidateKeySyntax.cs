using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The text form of a candidate key.
/// </summary>
internal static class CandidateKeySyntax
{
    /// <summary>Whether <paramref name="candidate"/> names a plugin and version and has a source.</summary>
    internal static bool IsValid(CandidateKey candidate, string? familyId = null)
    {
        try
        {
            // The check runs Require and turns its exceptions into false, so both methods keep the
            // same rules.
            Require(candidate, familyId);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return false;
        }
    }

    /// <summary>Throws when <paramref name="candidate"/> is not a candidate.</summary>
    internal static void Require(CandidateKey candidate, string? familyId = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // When a family is given, the ID must equal it exactly, with case counted.
        if (!PluginIdSyntax.IsValid(candidate.PluginId) || (familyId is not null && !StringComparer.Ordinal.Equals(candidate.PluginId, familyId)))
        {
            throw new ArgumentException("A non-reserved matching plugin ID is required.", nameof(candidate));
        }

        // The parse result is dropped; the call is there only for the FormatException or
        // ArgumentException it throws.
        PluginVersion.Parse(candidate.Version);
        ArgumentException.ThrowIfNullOrWhiteSpace(candidate.SourceLocation);
    }

    /// <summary>The stored form of <paramref name="candidate"/>: <c>&lt;plugin id&gt;:&lt;version&gt;@&lt;source location&gt;</c>.</summary>
    internal static string Text(CandidateKey candidate)
    {
        // Checking first means no malformed key is written out to be stored.
        Require(candidate);
        return $"{candidate.PluginId}:{candidate.Version}@{candidate.SourceLocation}";
    }

    /// <summary>The candidate a stored form names, or <see cref="InvalidDataException"/> when none does.</summary>
    internal static CandidateKey ParseText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The first colon ends the plugin ID, and the first "@" after it ends the version, so the
        // source location may itself contain ":" or "@".
        var colon = text.IndexOf(':', StringComparison.Ordinal);
        var at = colon < 0 ? -1 : text.IndexOf('@', colon + 1);
        if (colon < 0 || at < 0)
        {
            throw new InvalidDataException("A plugin candidate key must have the form <plugin id>:<version>@<source location>.");
        }

        // "p:1.0@x@y" splits into "p", "1.0" and "x@y".
        var candidate = new CandidateKey(text[..colon], text[(colon + 1)..at], text[(at + 1)..]);
        try
        {
            Require(candidate);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // Every kind of failure is reported as InvalidDataException, the same exception a
            // missing separator raises.
            throw new InvalidDataException("A plugin candidate key names an invalid plugin id, version or source location.", ex);
        }

        return candidate;
    }
}
