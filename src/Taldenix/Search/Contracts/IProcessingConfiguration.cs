namespace Taldenix.Search.Contracts;

/// <summary>
/// The daemon's record of what text, voice, and image processing it may
/// do, and which model files and tools that takes. The settings import
/// and export with the daemon's Search Settings save.
/// </summary>
public interface IProcessingConfiguration
{
    /// <summary>Reads the daemon's processing settings.</summary>
    Task<StorageReply<ProcessingConfiguration>> ReadAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves changed processing settings. A request revising another
    /// settings change has not applied within
    /// StorageErrorKind.RevisionConflict.
    /// </summary>
    Task<StorageReply<ProcessingConfiguration>> SaveAsync(
        ProcessingChange change,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the text-recognition and spoken-language choices, empty
    /// when the current operating system offers none.
    /// </summary>
    Task<StorageReply<IReadOnlyList<string>>> ListLanguagesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Reports whether each processing engine is installed.</summary>
    Task<StorageReply<IReadOnlyList<ProcessingEngineStatus>>> ListEnginesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Installs a processing engine's model files and tool, reporting
    /// its own status: installed, not downloaded while the current
    /// configuration excludes it or no installer is available, files
    /// missing when some remain, unavailable when the operating system
    /// has no such engine or installation fails. Its result names only
    /// the engine to another namespace.
    /// </summary>
    Task<StorageReply<ProcessingEngineStatus>> InstallEngineAsync(
        ProcessingEngineKind kind,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops an active installation and removes its incomplete work,
    /// then reports the engine's own status. Files already completed
    /// stay installed; when nothing was installed the result is not
    /// downloaded.
    /// </summary>
    Task<StorageReply<ProcessingEngineStatus>> CancelEngineInstallAsync(
        ProcessingEngineKind kind,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes an engine's downloaded model files and installed tool,
    /// reporting its own status afterward.
    /// </summary>
    Task<StorageReply<ProcessingEngineStatus>> RemoveEngineAsync(
        ProcessingEngineKind kind,
        CancellationToken cancellationToken = default);
}
