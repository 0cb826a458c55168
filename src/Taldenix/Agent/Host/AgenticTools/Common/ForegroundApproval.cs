/*
 * Activates a target process through a window service, polls until that process is seen frontmost,
 * and checks which process owns an optional screen point. It returns all of this as a foreground
 * observation record. Each window-service failure caught as InvalidOperationException or
 * Win32Exception becomes a message instead of an exception. Those messages are joined with spaces
 * into one message, or null when there were none.
 */
namespace Taldenix.Agent.Host.AgenticTools.Common;

internal readonly record struct ScreenPoint(double X, double Y);

// Brings the target application to the foreground and records what was
// observed; failures of the window service become messages, not exceptions.
internal static class PointerRoute
{
    /// <summary>
    /// Reads caps how many times the frontmost process is sampled after Activate: the first sample
    /// plus up to 39 more, with Settle before each of those.
    /// </summary>
    internal const int Reads = 40;
    internal const int PauseMilliseconds = 25;

    internal static Sdk.DesktopForegroundObservation Prepare(IWindowServer server, ScreenPoint? point)
    {
        ArgumentNullException.ThrowIfNull(server);
        var messages = new List<string>();
        // Runs one query and turns a caught failure into a message plus null, so an unreadable
        // process id shows up as null.
        static int? Sample(Func<int?> function, List<string> output)
        {
            try
            {
                return function();
            }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                output.Add(error.Message);
                return null;
            }
        }

        var priorProcess = Sample(server.FrontmostProcess, messages);
        try
        {
            server.Activate();
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            messages.Add(error.Message);
        }

        var observedProcess = Sample(server.FrontmostProcess, messages);
        // Starts at 1 because the sample just above is the first read, so with Reads at 40 there
        // are at most 40 reads. It stops early once the observed id equals the target.
        for (var attempt = 1; attempt < Reads && observedProcess != server.ProcessId; attempt++)
        {
            server.Settle();
            observedProcess = Sample(server.FrontmostProcess, messages);
        }

        if (observedProcess != server.ProcessId)
        {
            messages.Add(observedProcess is { } frontmost
                ? FormattableString.Invariant($"Activation was not observed: process {frontmost} is frontmost.")
                : "The foreground application is unknown.");
        }

        int? pointOwner;
        if (point is null)
        {
            pointOwner = null;
        }
        else
        {
            var value = point.GetValueOrDefault();
            pointOwner = Sample(() => server.OwnerAt(value), messages);
        }

        // A null owner also differs from server.ProcessId, so an unreadable owner adds "Point
        // ownership is unknown."
        if (point is not null && pointOwner != server.ProcessId)
        {
            messages.Add(pointOwner is { } owner
                ? FormattableString.Invariant($"Process {owner} owns the point; global input can reach another application.")
                : "Point ownership is unknown.");
        }

        // ActivationAttempted is set even when Activate threw; that failure shows up in Message
        // instead.
        return new(
            ActivationAttempted: true,
            BeforeProcessId: priorProcess,
            PreparedProcessId: server.ProcessId,
            AfterProcessId: observedProcess,
            PointOwnerProcessId: pointOwner,
            Message: messages.Count == 0 ? null : string.Join(" ", messages));
    }
}
