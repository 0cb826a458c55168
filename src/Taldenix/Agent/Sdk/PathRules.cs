namespace Taldenix.Agent.Sdk;

/// <summary>The coordination point for the host's single path dialect.</summary>
/// <remarks>
/// The rules are process-wide: <see cref="Use"/> installs them and <see cref="Current"/> resolves them for callers.
/// </remarks>
public static class PathRules
{
    /// <summary>
    /// Written only through Volatile.Write and read through Volatile.Read, so a thread calling
    /// Current sees a fully installed rules object or null, never a torn one.
    /// </summary>
    private static IPathRules? current;

    /// <summary>Installs <paramref name="rules"/>; <see cref="Current"/> resolves to it thereafter.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="rules"/> is <see langword="null"/>.</exception>
    public static void Use(IPathRules rules)
    {
        // A later call replaces the earlier rules; callers that already fetched Current keep the
        // old instance.
        Volatile.Write(ref current, rules ?? throw new ArgumentNullException(nameof(rules)));
    }

    /// <summary>The installed rules.</summary>
    /// <exception cref="InvalidOperationException">
    /// No rules are installed — nothing has invoked <see cref="Use"/>.
    /// </exception>
    public static IPathRules Current => Volatile.Read(ref current)
        ?? throw new InvalidOperationException("No path rules are installed; the host's platform module installs them at startup.");
}
