using Taldenix.Agent.Sdk;
using System.Security.Cryptography;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Durable launch request persisted before a background worker executes. Operational progress remains authoritative in SQLite;
/// this record deliberately does not contain model status that could replace that authority during recovery.
/// </summary>
public sealed record WorkerDetails(
    Guid OriginatingSessionId,
    string OwnerPluginId,
    string Task,
    string Instructions,
    FileScopeSnapshot Files,
    ExecutionPolicy Policy,
    long Sequence,
    IReadOnlyList<BackgroundWorkerTurn> Turns,
    WorkerWorkspaceSnapshot Workspace,
    WorkerOutcomeDelivery OutcomeDelivery);
