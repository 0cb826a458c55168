/*
 * Groups the five time limits of the UI watchdog's recovery path in one immutable record, with a
 * shared default set.
 */
namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Every deadline the recovery journey is measured against.
/// </summary>
internal sealed record UiWatchdogThresholds(
    TimeSpan Evidence,
    TimeSpan Dialog,
    TimeSpan KeepWaiting,
    TimeSpan DeferredReask,
    TimeSpan ModalEvidence)
{
    /// <summary>
    /// Defaults run from 5 seconds for Evidence up to 5 minutes for DeferredReask, built once and
    /// shared by every reader.
    /// </summary>
    internal static UiWatchdogThresholds Default { get; } = new(
        Evidence: TimeSpan.FromSeconds(5),
        Dialog: TimeSpan.FromSeconds(10),
        KeepWaiting: TimeSpan.FromSeconds(30),
        DeferredReask: TimeSpan.FromMinutes(5),
        ModalEvidence: TimeSpan.FromSeconds(60));
}
