using System.Collections.Immutable;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Classified evidence of what the reader saw when opening a Memory store.  Values aren't computed
/// here; the reader returns the kind, the store, the image fingerprints, the structure, the opening
/// receipt, an error code, a message and an output path.
/// </summary>
public sealed record CoreStoreOpeningEvidence(
    CoreStoreEvidenceKind Kind,
    CoreDataStoreState Store,
    string? BeforeImageFingerprint,
    string? ObservedImageFingerprint,
    CoreStoreStructureEvidence? Structure,
    CoreStoreOpeningReceipt? Receipt,
    string ErrorCode,
    string Message,
    string? OutputPath);
