namespace Taldenix.Agent.Sdk;

/// <summary>
/// Binds a successfully opened Memory store to exactly one command-produced opening receipt.
/// The fencing token (OperationId + AttemptId) is not the store identity; different activations may open the
/// same store.
/// </summary>
public sealed record CoreStoreOpeningReceipt(
    CoreDataStoreState Store,
    CoreStoreVersion Writer,
    string BackendBuildId,
    Guid OperationId,
    Guid AttemptId);
