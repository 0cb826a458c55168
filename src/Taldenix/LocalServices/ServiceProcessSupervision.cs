using System.Text.Json;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>
/// Terminal observation for a process launched by the service Wrapper.
/// </summary>
public sealed record ServiceProcessExit(
    int ProcessId,
    int? ExitCode,
    int? Signal);

/// <summary>
/// Launched process handle whose completion is observable independently of result delivery.
/// </summary>
public sealed record DetachedServiceProcess(
    int ProcessId,
    Task<ServiceProcessExit> Completion);
