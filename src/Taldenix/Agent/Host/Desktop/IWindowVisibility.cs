namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Which of the desktop's windows are showing, handed to the shutdown gate
/// through injection so that no lower layer inspects the desktop itself.
/// </summary>
interface IWindowVisibility {
    /// <summary>
    /// Re-sample the answer that <see cref="Last"/> caches. Must run on the
    /// UI thread.
    /// </summary>
    void SampleOnUiThread();

    /// <summary>The last sampled answer and when it was taken; null before
    /// the first sample.</summary>
    (bool Shown, long At)? Last { get; }
}
