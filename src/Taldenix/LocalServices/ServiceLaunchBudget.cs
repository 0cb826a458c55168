/*
 * Keeps a launch gate as a read-modify-write of one small JSON state file, done under a lock file
 * in the service's runtime directory so that clients and the service see one state across
 * processes. Each public method is a pure change function on State that ChangeAsync applies while
 * holding the lock. A launcher asks TryReserveAsync for a decision, MarkRunningAsync records that
 * the launch came up, RecordExitAsync ends the attempt and counts crashes, and ResetAsync clears
 * the crash count.
 */
using System.Text.Json;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>
/// The launch gate of one installed service, kept in its runtime folder: one launch at a time, an
/// abandoned reservation expiring after <see cref="ServiceProtocol.LaunchWindow"/>, and at most
/// <see cref="ServiceProtocol.MaximumLaunchAttempts"/> crashed launches until the budget is reset.
/// </summary>
internal sealed class ServiceLaunchBudget(ServiceFileSystem files, string runtimePath) : IDisposable
{
    private const string StateFile = "launch-budget.json";
    private const string LockFile = "launch-budget.lock";

    /// <summary>
    /// Attempt is the reserved or running launch, null when there is none; ReservedUtc is when it
    /// was reserved or marked running; Crashes counts abnormal exits since the last reset.
    /// </summary>
    private sealed record State(Guid? Attempt, DateTimeOffset ReservedUtc, bool Running, int Crashes);

    internal Task<ServiceLaunchReservation> TryReserveAsync(CancellationToken token) => ChangeAsync(state =>
    {
        // A stored attempt blocks a new one while it runs or while it is younger than
        // LaunchWindow; a reservation older than the window is treated as abandoned and falls
        // through to a new reservation.
        if (state.Attempt is not null && (state.Running || DateTimeOffset.UtcNow - state.ReservedUtc < ServiceProtocol.LaunchWindow))
            return (state, new ServiceLaunchReservation(state.Running ? ServiceLaunchDecision.OwnerPresent : ServiceLaunchDecision.Starting));
        // Exhausted also drops any stale attempt; Crashes stays unchanged, so every later call
        // gets Exhausted until ResetAsync.
        if (state.Crashes >= ServiceProtocol.MaximumLaunchAttempts)
            return (state with { Attempt = null }, new ServiceLaunchReservation(ServiceLaunchDecision.Exhausted));
        Guid attempt = Guid.NewGuid();
        return (state with { Attempt = attempt, ReservedUtc = DateTimeOffset.UtcNow, Running = false },
            new ServiceLaunchReservation(ServiceLaunchDecision.Reserved, attempt));
    }, token);

    /// <summary>
    /// Stores the given attempt as running whatever attempt is stored, and restarts the timestamp.
    /// </summary>
    internal Task MarkRunningAsync(Guid attempt, CancellationToken token) => ChangeAsync(state =>
        (state with { Attempt = attempt, ReservedUtc = DateTimeOffset.UtcNow, Running = true }, true), token);

    /// <summary>
    /// Attempt and Running are cleared only when the exit belongs to the stored attempt, but a
    /// crash counts either way: Crashes 2 with normalExit false becomes 3, even for an older
    /// attempt.
    /// </summary>
    internal Task RecordExitAsync(Guid attempt, bool normalExit, CancellationToken token) => ChangeAsync(state =>
        (state with
        {
            Attempt = state.Attempt == attempt ? null : state.Attempt,
            Running = state.Attempt != attempt && state.Running,
            Crashes = normalExit ? state.Crashes : state.Crashes + 1,
        }, true), token);

    internal Task ResetAsync(CancellationToken token) => ChangeAsync(state => (state with { Crashes = 0 }, true), token);

    private async Task<T> ChangeAsync<T>(Func<State, (State, T)> change, CancellationToken token)
    {
        using ServiceDirectory directory = files.OpenExistingPrivateDirectory(runtimePath)
            ?? throw new ServiceProtocolException(ServiceErrorCode.NotInstalled);
        IServicePackageLease? held;
        // Clients and the service change the budget from several processes; each change holds the lock file.
        while ((held = directory.TryAcquire(LockFile)) is null)
            await Task.Delay(10, token).ConfigureAwait(false);
        using (held)
        {
            // A missing file starts from an empty state with no attempt and zero crashes; a file
            // holding the JSON literal null throws.
            byte[]? bytes = directory.ReadPrivateFile(StateFile, 4096);
            State state = bytes is null ? new State(null, default, false, 0)
                : JsonSerializer.Deserialize<State>(bytes) ?? throw new InvalidDataException("The launch budget is empty.");
            (State next, T result) = change(state);
            // The state is written back even when the change left it as it was, while the lock is
            // still held, so the next holder reads this result.
            directory.PublishPrivateFile(StateFile, JsonSerializer.SerializeToUtf8Bytes(next), 4096);
            return result;
        }
    }

    /// <summary>
    /// Nothing is held between calls, because each change opens and closes the directory and the
    /// lock itself.
    /// </summary>
    public void Dispose() { }
}
