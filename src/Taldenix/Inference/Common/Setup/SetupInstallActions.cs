namespace Taldenix.Inference.Common.Setup;

/// <summary>
/// The names and labels of the two install actions every generator gets.
/// </summary>
public static class SetupInstallActions
{
    /// <summary>The stable identity of the Download action.</summary>
    public const string Download = "download";

    /// <summary>The stable identity of the Remove action.</summary>
    public const string Remove = "remove";

    /// <summary>
    /// Builds the actions an owner returns from <c>Actions</c> for a model in the given state.
    /// Download and Remove are stable identities; their labels and order are the model's own.
    /// </summary>
    /// <param name="state">The model's on-disk state, as the owner's action resolver reports it.</param>
    /// <param name="size">The byte size a Download would fetch, for its label.</param>
    /// <param name="canDownload">False when the size is unknown, so a Download would be unsafe.</param>
    /// <param name="removeUnavailableReason">Optional user-safe reason why Remove is unavailable.
    /// Null leaves Remove enabled.</param>
    public static IReadOnlyList<SetupActionDescriptor> For(
        SetupInstallState state, long size, bool canDownload = true, string? removeUnavailableReason = null)
    {
        // Only the final arm honours removeUnavailableReason; Remove in the FilesMissing and
        // NotSupported states stays enabled whatever reason is passed.
        return state switch
        {
            SetupInstallState.NotDownloaded =>
            [
                new(Download, "Download (" + SetupByteSize.Format(size) + ")",
                    SetupActionPurpose.Install, SetupSideEffect.Network | SetupSideEffect.Download, canDownload),
            ],
            SetupInstallState.FilesMissing =>
            [
                new(Download, "Download again", SetupActionPurpose.Install,
                    SetupSideEffect.Network | SetupSideEffect.Download, canDownload),
                new(Remove, "Delete download", SetupActionPurpose.Remove, SetupSideEffect.DeleteFiles),
            ],
            SetupInstallState.NotSupported =>
            [
                new(Remove, "Delete download", SetupActionPurpose.Remove, SetupSideEffect.DeleteFiles),
            ],
            _ =>
            [
                new(Remove, "Delete download", SetupActionPurpose.Remove, SetupSideEffect.DeleteFiles,
                    removeUnavailableReason is null, removeUnavailableReason),
            ],
        };
    }
}
