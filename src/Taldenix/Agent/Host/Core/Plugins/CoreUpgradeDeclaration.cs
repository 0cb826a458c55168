using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A plugin's request that the core upgrade itself to the given version,
/// tagged with the role, session and invocation it came from.
/// </summary>
public sealed record CoreUpgradeAsk(string RoleId, string Version, System.Guid SessionId, string InvocationId);

/// <summary>
/// The answer to a <see cref="CoreUpgradeAsk"/>: the id of the enqueued
/// upgrade operation, or the reason the ask was refused.
/// </summary>
public sealed record CoreUpgradeReceipt(System.Guid? OperationId, string? Refusal);

/// <summary>
/// Both members are delegates supplied by the caller: Outcome takes a CoreUpgradeOperation and
/// yields a string, while Enqueue takes a string; neither runs until invoked, and each honours its
/// cancellation token.
/// </summary>
internal sealed record CoreUpgradeReport(
    Func<CoreUpgradeOperation, CancellationToken, Task<string>> Outcome,
    Func<string, CancellationToken, Task> Enqueue);
