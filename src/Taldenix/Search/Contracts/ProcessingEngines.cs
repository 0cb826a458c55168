namespace Taldenix.Search.Contracts;

/// <summary>The kinds of processing engine the daemon may install.</summary>
public enum ProcessingEngineKind
{
    /// <summary>
    /// Text recognition that reads words from an image's pixels, both
    /// when indexing an image and as the question an image asks.
    /// </summary>
    TextRecognition,

    /// <summary>
    /// The transcoder that converts media into one form its analyzers
    /// read.
    /// </summary>
    MediaDecoding,

    /// <summary>
    /// Embeds text and images as vectors in a shared meaning space.
    /// </summary>
    Embedding,

    // Another name the panels use for the same engine.
    Media = MediaDecoding,
}

/// <summary>Whether an engine is installed and may serve the daemon.</summary>
public enum ProcessingEngineState
{
    /// <summary>The engine's model files and tool are present.</summary>
    Installed,

    /// <summary>No model files are present and none are being installed.</summary>
    NotDownloaded,

    /// <summary>Some installed files are missing.</summary>
    FilesMissing,

    /// <summary>The operating system has no usable form of this engine.</summary>
    Unavailable,

    // Another name the panels use for the same state.
    Unsupported = Unavailable,
}
