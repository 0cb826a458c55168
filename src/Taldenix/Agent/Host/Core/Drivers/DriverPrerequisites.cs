namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>
/// What one backend needs on this system: a native library the loader must find (with a readable
/// name for it), or a refusal that says why the backend cannot run here at all. All null: nothing
/// is needed.
/// </summary>
public sealed record DriverBackendRequirement(string? Library, string? Description, string? Refusal);

/// <summary>
/// The platform's driver prerequisites: the folders searched for backend libraries, and the
/// requirement of each backend the platform knows. A backend the platform does not list is not
/// supported on it.
/// </summary>
public sealed record DriverPrerequisites(
    IReadOnlyList<string> SearchPaths,
    IReadOnlyDictionary<string, DriverBackendRequirement> Backends)
{
    /// <summary>The platform supports no driver backend.</summary>
    public static DriverPrerequisites Unsupported { get; } =
        new([], new Dictionary<string, DriverBackendRequirement>(StringComparer.Ordinal));

    /// <summary>The verdict for a variant offering <paramref name="backends"/>: each one must be usable here.</summary>
    public DriverSupport Check(IReadOnlyList<string> backends)
    {
        ArgumentNullException.ThrowIfNull(backends);
        var detected = new List<string>();
        foreach (var backend in backends)
        {
            if (!Backends.TryGetValue(backend, out var requirement))
                return DriverSupport.No($"This system does not support the {backend} backend.");
            if (requirement.Refusal is { } refusal) return DriverSupport.No(refusal);
            if (requirement.Library is not { } library) continue;
            var found = SearchPaths.Select(folder => Path.Combine(folder, library)).FirstOrDefault(File.Exists);
            if (found is null)
                return DriverSupport.No($"{requirement.Description ?? library} ({library}) was not found.");
            detected.Add(found);
        }
        return DriverSupport.Yes(detected.Count == 0 ? null : string.Join(", ", detected));
    }
}
