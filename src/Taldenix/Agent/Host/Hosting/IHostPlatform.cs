namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// The two platform services the backend child needs: handing the backend its
/// own protocol output, and the shared library's suffix.
/// </summary>
public interface IHostPlatform
{
    /// <summary>
    /// Opens the protocol output for its single use; null on failure.
    /// </summary>
    System.IO.Stream? TakeProtocolOutput();

    /// <summary>The platform's shared library suffix.</summary>
    string NativeLibrarySuffix { get; }
}
