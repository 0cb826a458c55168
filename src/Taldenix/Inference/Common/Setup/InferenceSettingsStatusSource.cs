namespace Taldenix.Inference.Common.Setup;

/// <summary>A cheap configured-versus-not-configured source for one setup provider.</summary>
public interface IInferenceSettingsStatusSource
{
    /// <summary>Raised when a refresh may have changed visible setup state.</summary>
    event EventHandler? StatusChanged;

    /// <summary>Refreshes cheap state without model loading or remote cost unless the provider documents it.</summary>
    Task RefreshStatusAsync(
        InferenceSettings settings,
        CancellationToken cancellationToken = default);
}

/// <summary>Commits one provider's pending inference settings.</summary>
public interface ISetupCommitTarget<in TChanges>
{
    /// <summary>
    /// Contravariant in TChanges, so a target for a base change type also accepts derived changes.
    /// </summary>
    Task<SetupCommitResult> CommitAsync(
        TChanges changes,
        CancellationToken cancellationToken = default);
}
