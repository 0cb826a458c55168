/*
 * Base class for a right-panel surface: it adds a controller whose setter is internal, and two
 * overridable async hooks whose defaults accept any invocation and do nothing when the icon is
 * invoked.
 */
#pragma warning disable EASM000

using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Taldenix.Agent.Plugin;

public abstract class AgentPanel : AgentSurface
{
    public IRightPanelController Controller { get; internal set; } = default!;

    public virtual ValueTask<bool> OnInvocationAsync(PanelInvocation invocation,
                                                     CancellationToken cancellationToken) =>
        ValueTask.FromResult(true);

    public virtual ValueTask OnIconInvokedAsync(CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;
}
