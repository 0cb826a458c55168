using System.Collections.Immutable;
using System.Linq;

using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>One prerequisite named by a feature manifest.</summary>
public sealed record PluginDependencyDeclaration(
    string Id,
    bool Required = true,
    string? MinVersion = null,
    string? MaxVersionExclusive = null)
{
    /// <summary>The exact shared API assemblies required from a dependency.</summary>
    public ImmutableArray<string> Imports { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>The exact service IDs required from a dependency.</summary>
    public ImmutableArray<string> Services { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>The role whose selected or sole declared provider supplies the exact contract.</summary>
    public string? Role { get; init; }

    /// <summary>The selected provider fulfilling a role consumed exclusively by this plugin.</summary>
    public string? PluginRole { get; init; }

    /// <summary>The declared ID supplied by exactly one of the optional name forms.</summary>
    /// <exception cref="InvalidOperationException">The declaration names no target.</exception>
    public string DeclaredId => Id ?? Role ?? PluginRole ?? throw new InvalidOperationException(
        "A dependency names a plugin, a role or a plugin role.");

    /// <summary>Resolves a plugin-ID or shared-role dependency.</summary>
    /// <param name="roleProviders">Providers keyed by role ID.</param>
    /// <returns>The exact dependency ID, or null when a required shared role is unavailable.</returns>
    public string? BoundId(IReadOnlyDictionary<string, string> roleProviders)
    {
        ArgumentNullException.ThrowIfNull(roleProviders);
        // A non-null Id is returned without lookup; otherwise the role name, or the plugin role
        // name when Role is null, is looked up among the providers.
        return Id is not null
            ? Id
            : roleProviders.TryGetValue(DeclaredId, out var provider)
                ? provider
                : null;
    }

    /// <summary>Whether another declaration names the same target and imposes the same constraints.</summary>
    public bool HasSameDeclaration(PluginDependencyDeclaration other) =>
        Id == other.Id
        && Role == other.Role
        && PluginRole == other.PluginRole
        && Required == other.Required
        && MinVersion == other.MinVersion
        && MaxVersionExclusive == other.MaxVersionExclusive
        && Imports.SequenceEqual(other.Imports, StringComparer.OrdinalIgnoreCase)
        && Services.SequenceEqual(other.Services, StringComparer.Ordinal);

    /// <summary>Whether <paramref name="version"/> satisfies a plugin-ID bound, when one is declared.</summary>
    public bool Accepts(string version)
    {
        // Both bounds compare by precedence, so the minimum is inclusive and the maximum
        // exclusive: with bounds 1.2.0 and 2.0.0, 1.2.0 is accepted and 2.0.0 is not.
        var candidate = PluginVersion.Parse(version);
        return (MinVersion is null || candidate.ComparePrecedenceTo(PluginVersion.Parse(MinVersion)) >= 0)
            && (MaxVersionExclusive is null || candidate.ComparePrecedenceTo(PluginVersion.Parse(MaxVersionExclusive)) < 0);
    }

    /// <summary>Rejects an ill-formed declaration.</summary>
    public void Validate(string ownerId)
    {
        // Exactly one target may be named; zero targets falls through to the plugin-ID branch,
        // where a null Id fails the syntax check.
        var declaredTargets = (Id is null ? 0 : 1) + (Role is null ? 0 : 1) + (PluginRole is null ? 0 : 1);
        if (declaredTargets > 1)
        {
            throw new ArgumentException("A dependency names more than one of a plugin, a role and a plugin role.");
        }
        if (Role is null && PluginRole is null)
        {
            if (!PluginIdSyntax.IsValid(Id))
            {
                throw new ArgumentException("A dependency requires a plugin or extension family ID.");
            }
            if (Id == ownerId)
            {
                throw new ArgumentException("A feature cannot depend on itself.");
            }
        }
        else
        {
            // A declaration with both Role and PluginRole set has already been rejected, so only
            // one of these two checks applies.
            if (PluginRole is not null && !PluginRoles.IsValid(PluginRole))
            {
                throw new ArgumentException("A plugin role dependency requires a plugin role name.");
            }
            if (PluginRole is null && string.IsNullOrWhiteSpace(Role))
            {
                throw new ArgumentException("A role dependency requires a role ID.");
            }
            // Version bounds apply only to a plugin ID, because a role resolves to whichever
            // provider is selected.
            if (MinVersion is not null || MaxVersionExclusive is not null)
            {
                throw new ArgumentException("Only a dependency on a plugin ID has version bounds.");
            }
        }
        if (Imports.IsDefault)
        {
            throw new ArgumentException("Imports must be an initialized collection.");
        }
        // Import names compare case-insensitively, so "Foo.Api" and "foo.api" count as duplicates,
        // matching the comparer HasSameDeclaration uses for imports.
        var imports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var import in Imports)
        {
            // Each entry must be a bare simple assembly name: no surrounding spaces, no "." or
            // "..", no path or display-name separators, and no ".dll" suffix.
            if (string.IsNullOrWhiteSpace(import) || import != import.Trim()
                || import is "." or ".."
                || import.Any(character =>
                    char.IsControl(character)
                    || character is '"' or ',' or '/' or ':' or '\\')
                || import.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "Imports require simple assembly names, without paths, .dll suffixes or display-name qualifiers.");
            }
            if (!imports.Add(import))
            {
                throw new ArgumentException($"Duplicate imported API assembly: {import}.");
            }
        }
        if (Services.IsDefault)
        {
            throw new ArgumentException("Services must be an initialized collection.");
        }
        // Service IDs compare ordinally; ValidateId already restricts them to lowercase ASCII, so
        // case never differs between two valid IDs.
        var services = new HashSet<string>(StringComparer.Ordinal);
        foreach (var service in Services)
        {
            PluginServiceExportDeclaration.ValidateId(service);
            if (!services.Add(service))
            {
                throw new ArgumentException($"Duplicate imported service: {service}.");
            }
        }
        // Parsing both bounds here also rejects a malformed version string during validation
        // rather than later in Accepts.
        var minimum = MinVersion is null ? null : PluginVersion.Parse(MinVersion);
        var bounded = MaxVersionExclusive is null ? null : PluginVersion.Parse(MaxVersionExclusive);
        // An equal minimum and exclusive maximum would accept no version, so equality is rejected
        // along with an inverted range.
        if (minimum is not null && bounded is not null && minimum.ComparePrecedenceTo(bounded) >= 0)
        {
            throw new ArgumentException("The minimum dependency version must precede the exclusive maximum.");
        }
    }
}
