/*
 * Request and evidence records for probing a search store; every evidence field after the kind and
 * operation id is nullable.
 */
namespace Taldenix.Search.Contracts;

public sealed record SearchStoreProbeRequest(
    Guid OperationId,
    Guid? ExpectedStoreId,
    string BeforeImageFingerprint,
    SearchStoreOpenRequest ExpectedWriter)
{
    /// <summary>
    /// This is init-only and not a constructor parameter, so it stays null unless an object
    /// initializer sets it.
    /// </summary>
    public SearchStoreReaderSchema? ReaderSchema { get; init; }
}

public sealed record SearchStoreEvidence(
    SearchStoreImageKind Kind,
    Guid OperationId,
    Guid? StoreId,
    string? ImageFingerprint,
    SearchStoreOpenReceipt? RecordedCommit,
    SearchStoreSchemaEvidence? Structure,
    string? ErrorCode,
    string? Message,
    string? OutputPath);
