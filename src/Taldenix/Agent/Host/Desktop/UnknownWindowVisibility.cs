/*
 * Reports no visibility: Last is always null and sampling does nothing.
 */
using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Desktop;

internal sealed class UnknownWindowVisibility : IWindowVisibility
{
    public (bool, long)? Last => null;

    public void SampleOnUiThread()
    {
    }
}
