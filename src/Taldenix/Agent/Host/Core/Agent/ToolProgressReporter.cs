/*
 * Forwards validated progress for one tool invocation to the host as AgentToolProgress until
 * Settle is called. Settle sets the settled flag atomically and ReportAsync reads it volatilely,
 * so a report checked after settling returns without reaching the host. A report already past the
 * check still goes through.
 */
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// Forwards a tool's progress to the host. Reports are dropped as soon as
/// the run has settled.
/// </summary>
internal sealed class ToolProgressReporter(IAgentHost host, Guid runId, string invocationId)
    : IToolProgressReporter
{
    internal const int MaxMessageLength = 256;

    private int settled;

    public ValueTask ReportAsync(
        ToolProgress progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // Validation runs before the cancellation and settled checks, so invalid values throw even
        // after the run has settled.
        if (!double.IsFinite(progress.Value)
            || progress.Value < 0
            || progress.Total is { } total && (!double.IsFinite(total) || total < 0))
        {
            throw new ArgumentException(
                "Progress values must be finite and not negative.",
                nameof(progress));
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (Volatile.Read(ref settled) != 0)
        {
            return ValueTask.CompletedTask;
        }

        // Long messages are shortened rather than rejected.
        var message = progress.Message is { Length: > MaxMessageLength } text
            ? progress with { Message = text[..MaxMessageLength] }
            : progress;
        // The caller's token is not passed on, so the forward itself is not cancelled by it.
        return host.ActivityAsync(
            new AgentToolProgress(runId, invocationId, message),
            CancellationToken.None);
    }

    internal void Settle() => Interlocked.Exchange(ref settled, 1);
}
