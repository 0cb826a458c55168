namespace Taldenix.PostgreSQL.Inline;

/// <summary>
/// The two PostgreSQL programs the inline store uses: the current one starts a cluster,
/// and the previous one takes part in converting a cluster of the prior major.
/// </summary>
/// <param name="Current">The current PostgreSQL generation's programs.</param>
/// <param name="Previous">The prior PostgreSQL generation's programs.</param>
internal sealed record NativeRuntimes(NativeRuntime Current, NativeRuntime Previous)
{
    /// <summary>
    /// The major version of the current PostgreSQL generation.
    /// </summary>
    internal const int CurrentMajor = 18;

    /// <summary>
    /// The major version of the prior PostgreSQL generation a cluster is converted from.
    /// </summary>
    internal const int PreviousMajor = 17;

    /// <summary>
    /// Resolves both programs from one package installation.
    /// </summary>
    /// <param name="packageDirectory">The installation's directory, one entry above <c>native</c>.</param>
    /// <returns>Both runtimes, current then previous.</returns>
    /// <exception cref="DirectoryNotFoundException">Either major's directory is missing or has no launcher.</exception>
    internal static NativeRuntimes Locate(string packageDirectory) =>
        new(
            NativeRuntime.Open(packageDirectory, CurrentMajor),
            NativeRuntime.Open(packageDirectory, PreviousMajor));
}
