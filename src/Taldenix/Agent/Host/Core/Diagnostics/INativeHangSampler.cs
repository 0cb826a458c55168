namespace Taldenix.Agent.Host.Core.Diagnostics;

/// <summary>
/// Captures native backtraces of a hung process where the platform supports it.
/// </summary>
public interface INativeHangSampler
{
    /// <summary>
    /// Capture should be used only where this is true.
    /// </summary>
    bool IsAvailable { get; }
    void Capture(int processId, string outputPath);
}
