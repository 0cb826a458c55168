namespace Taldenix.Agent.Host.Platform;

/// <summary>A started Windows child, direct or sandboxed, as the process session drives it: its
/// id (null when the runtime gives none), its standard streams, its exit code, and a kill.</summary>
internal interface IWindowsChild : IDisposable
{
    int? Id { get; }

    Stream? StandardInput { get; }

    Stream? StandardOutput { get; }

    Stream? StandardError { get; }

    Task<int> Exited { get; }

    void Kill();
}
