using System;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Relative regular-file path and exact byte content staged by a login prepare step.
/// </summary>
/// <param name="RelativePath">Slash-normalized path relative to the runtime state root.</param>
/// <param name="Content">The exact bytes of the regular file at RelativePath.</param>
public sealed record LlmAgentStagedStateFile(
  string RelativePath,
  ReadOnlyMemory<byte> Content
);

/// <summary>
/// An opaque, move-only capability for committing login state prepared in an older context.
/// </summary>
/// <param name="StagingDirectory">
/// The abandoned staging directory to replace the fresh attempt's state directory.
/// </param>
public sealed record LlmAgentStagedStateSnapshot(
  string StagingDirectory
);

/// <summary>
/// Stable, non-path-qualified failure modes around staged login state. Avoids guessing from
/// locale-variable exception messages.
/// </summary>
public enum LlmAgentStagedStateCommitResult
{
  /// <summary>The state was committed to the receiving context's own isolated state directory.</summary>
  Success,
  /// <summary>The receiving context has an explicit login that will not be discarded for the carried state.</summary>
  AdoptionRefused,
  /// <summary>The receiving context cannot replace its own staging or state directory.</summary>
  ReceiverCommitFailed,
  /// <summary>The carried staging directory could not be committed.</summary>
  CarriedCommitFailed,
  /// <summary>A remote runtime's state directory was prepared against a stale opaque root.</summary>
  StaleOpaqueRoot,
}
