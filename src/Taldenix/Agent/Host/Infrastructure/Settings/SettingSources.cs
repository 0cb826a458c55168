/*
 * Validates the file-backed sources declared on a setting, and turns a source's path and JSON
 * pointer into the strings the host uses. Problem walks the sources in order and returns the first
 * failure as an index, a field name and a message; it hands each source to the id, level, path and
 * pointer checks. A null result means the setting is valid. Paths start with an anchor chosen by
 * level, and pointers use JSON Pointer escapes, which Segments decodes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure.Settings;

internal static partial class SettingSources
{
    internal static string? IdProblem(string id) =>
        id is null || !SafeName().IsMatch(id)
            ? "requires a lowercase name of letters, digits and hyphens"
            : null;

    /// <summary>
    /// Enum.IsDefined rejects cast numbers outside the enum. A user source cannot serve a
    /// project-scoped setting, and a project source cannot serve a user-scoped one; any other scope
    /// value passes.
    /// </summary>
    internal static string? LevelProblem(SettingSourceLevel level, SettingScope scope) =>
        !System.Enum.IsDefined(level)
            ? "requires user or project"
            : level == SettingSourceLevel.User && scope == SettingScope.Project
                ? "requires a project source for a project setting"
                : level == SettingSourceLevel.Project && scope == SettingScope.User
                    ? "requires a user source for a user setting"
                    : null;

    internal static string? PathProblem(SettingSourceLevel level, string? path)
    {
        var anchor = Anchor(level);
        if (path is null || !path.StartsWith(anchor, System.StringComparison.Ordinal))
        {
            return "requires a path that starts with " + anchor;
        }

        // For example, "<project>/config/app.json" at project level leaves "config/app.json".
        var rest = path[anchor.Length..];
        if (rest.Contains('\\', System.StringComparison.Ordinal))
        {
            return "requires forward slashes, not backslashes";
        }

        // IsPathRooted catches rooted forms, as the platform defines them, beyond a leading slash.
        if (rest.Length == 0 || rest[0] == '/' || System.IO.Path.IsPathRooted(rest))
        {
            return "requires a relative path after the anchor";
        }

        var segments = rest.Split('/');
        // Empty segments come from doubled or trailing slashes, so "a//b.json" fails.
        if (segments.Any(segment => segment is "" or "." or ".."))
        {
            return "requires plain path segments, with no . or .. segment";
        }

        if (string.Equals(segments[0], ".agent-ds", System.StringComparison.OrdinalIgnoreCase))
        {
            return "cannot name a file in the .agent-ds folder, which the host owns";
        }

        // The length test rejects a bare ".json" name: "dir/.json" ends in .json, but its last
        // segment has only five characters.
        return rest.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase)
               && segments[^1].Length > ".json".Length
                ? null
                : "requires a .json file";
    }

    /// <summary>
    /// BadEscape finds any tilde not followed by 0 or 1, so "/a~2" fails while "/a~1b" passes.
    /// </summary>
    internal static string? PointerProblem(string? pointer) =>
        pointer is not { Length: > 0 } || pointer[0] != '/' || BadEscape().IsMatch(pointer)
            ? "requires a non-empty JSON pointer such as /mcpServers"
            : null;

    /// <summary>
    /// Expects a pointer that passed PointerProblem. "~1" is replaced before "~0", so "~01" decodes
    /// to "~1" and not to "/".
    /// </summary>
    internal static string[] Segments(string pointer) =>
        pointer[1..].Split('/').Select(segment => segment.Replace("~1", "/", System.StringComparison.Ordinal).Replace("~0", "~", System.StringComparison.Ordinal)).ToArray();

    internal static string Anchor(SettingSourceLevel level) => level == SettingSourceLevel.User ? "~/" : "<project>/";

    /// <summary>
    /// Assumes the path already starts with the anchor for its level.
    /// </summary>
    internal static string Relative(SettingSourceDeclaration source) => source.Path[Anchor(source.Level).Length..];

    /// <summary>
    /// Only the path is lowercased, so "~/A.json" and "~/a.json" with the same pointer collide,
    /// while pointers that differ only in case stay distinct.
    /// </summary>
    internal static string Identity(SettingSourceDeclaration source) =>
        source.Path.ToLowerInvariant() + "#" + source.Pointer;

    /// <summary>
    /// An index of -1 marks a problem with the list as a whole rather than with one entry.
    /// </summary>
    internal static (int Index, string Field, string Problem)? Problem(SettingDefinition setting)
    {
        System.ArgumentNullException.ThrowIfNull(setting);
        if (setting.Sources is null)
        {
            return (-1, "sources", "requires a list");
        }

        // An empty list is valid for any setting type, because this check runs before the type
        // check.
        if (setting.Sources.Count == 0)
        {
            return null;
        }

        if (setting.Type != SettingValueType.Structured)
        {
            return (-1, "sources", "is allowed only on a structured setting");
        }

        var ids = new HashSet<string>(System.StringComparer.Ordinal);
        var identities = new HashSet<string>(System.StringComparer.Ordinal);
        for (var i = 0; i < setting.Sources.Count; i++)
        {
            var source = setting.Sources[i];
            if (source is null)
            {
                return (i, "", "requires a source");
            }

            var idProblem = IdProblem(source.Id);
            if (idProblem is not null)
            {
                return (i, "id", idProblem);
            }

            if (!ids.Add(source.Id))
            {
                return (i, "id", "repeats another source's id");
            }

            var levelProblem = LevelProblem(source.Level, setting.Scope);
            if (levelProblem is not null)
            {
                return (i, "level", levelProblem);
            }

            var pathProblem = PathProblem(source.Level, source.Path);
            if (pathProblem is not null)
            {
                return (i, "path", pathProblem);
            }

            var pointerProblem = PointerProblem(source.Pointer);
            if (pointerProblem is not null)
            {
                return (i, "pointer", pointerProblem);
            }

            if (string.IsNullOrWhiteSpace(source.DisplayName))
            {
                return (i, "displayName", "requires a name");
            }

            // This duplicate check runs last, so a source that fails an earlier check reports that
            // field instead.
            if (!identities.Add(Identity(source)))
            {
                return (i, "path", "repeats another source's path and pointer");
            }
        }

        return null;
    }

    /// <summary>
    /// Lowercase letter and digit runs joined by single hyphens: "my-src" passes, while "-a" and
    /// "a--b" fail.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9]+(?:-[a-z0-9]+)*\z", RegexOptions.CultureInvariant)]
    private static partial Regex SafeName();

    [GeneratedRegex(@"~(?![01])", RegexOptions.CultureInvariant)]
    private static partial Regex BadEscape();
}
