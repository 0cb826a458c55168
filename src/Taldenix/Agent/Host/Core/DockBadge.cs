/*
 * Do-nothing implementations: Show ignores every count, Minimized is always false, and Restored
 * subscriptions are discarded, so it never fires.
 */
#nullable enable
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Core;

public sealed class NoDockBadge : IDockBadge
{
    public void Show(int count)
    {
    }
}

public sealed class VisibleWindowState : IWindowState
{
    public event EventHandler? Restored { add { } remove { } }
    public bool Minimized => false;
}
