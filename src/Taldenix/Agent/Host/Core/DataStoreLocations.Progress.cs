namespace Taldenix.Agent.Host.Core;

public sealed partial class DataStoreLocations
{
    /// <summary>Forwards the copy's byte counts to the move's published state.</summary>
    private sealed class Progress(Action<long> report) : IProgress<long>
    {
        /// <summary>
        /// Called from the copy thread; each report publishes the state and notifies at once.
        /// </summary>
        public void Report(long value) => report(value);
    }
}
