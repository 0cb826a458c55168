using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Starts host-owned work without inheriting the scan or start request's ambient context/CTS bindings.
/// </summary>
internal static class PluginDetachedWork
{
  internal static Task<T> Run<T>(Func<Task<T>> action)
  {
    // SuppressFlow throws when flow is already suppressed, so this path starts the work directly.
    if (ExecutionContext.IsFlowSuppressed())
    {
      return Task.Run(action);
    }

    // Disposing the suppression after Task.Run restores flow for the caller; the task has already
    // captured the empty context.
    using var suppressed = ExecutionContext.SuppressFlow();
    return Task.Run(action);
  }
}
