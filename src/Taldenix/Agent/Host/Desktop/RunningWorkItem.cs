using System.Reflection;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// A work item that is running, and the timestamp at which it started.
/// </summary>
/// <param name="Method">The method the work item runs.</param>
/// <param name="StartTimestamp">When the work item started.</param>
internal sealed record RunningWorkItem(MethodInfo Method, long StartTimestamp);
