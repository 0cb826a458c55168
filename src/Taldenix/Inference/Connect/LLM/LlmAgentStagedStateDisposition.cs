namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Prevents a disposable workspace from abandoning live results staged by a prepare operation.
/// </summary>
public enum LlmAgentStagedStateDisposition
{
  /// <summary>A disposable constructor may retain its normal abandonment behavior.</summary>
  Permit,

  /// <summary>The next transfer must snapshot the staging directory once and transfer that snapshot.</summary>
  Required,

  /// <summary>The next transfer must consume the snapshot by the same capability.</summary>
  Committing,

  /// <summary>The next transfer committed the snapshot and owns all future staging.</summary>
  Committed,
}
