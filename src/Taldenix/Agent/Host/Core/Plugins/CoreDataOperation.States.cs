namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Progress of a core data handoff.
/// </summary>
public enum CoreDataOperationState
{
    Exporting,
    Exported,
    Committed,
    RolledBack,
}

/// <summary>
/// Export progress of the host store during a core data handoff.
/// </summary>
internal enum CoreHostStoreExportState
{
    Exporting,
    Exported,
}

/// <summary>
/// Which store state recovery falls back to.
/// </summary>
internal enum CoreStoreRecoveryKind
{
    Previous,
    Committed,
    Unavailable,
}
