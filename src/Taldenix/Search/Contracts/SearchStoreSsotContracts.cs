namespace Taldenix.Search.Contracts;

/// <summary>Immutable search-store open request.</summary>
public sealed record SearchStoreOpenRequest(
    Guid OperationId,
    Guid? ExpectedStoreId,
    string OwnerPluginId,
    string OwnerVersion,
    string OwnerFingerprint,
    bool HasHandoff)
{
    /// <summary>
    /// Set only through an initializer or a with-expression, and null when omitted. Like every init
    /// property here, it takes part in the record's value equality.
    /// </summary>
    public string? BeforeImageFingerprint { get; init; }
    /// <summary>
    /// Not part of the positional constructor, so a request built without an initializer carries
    /// the type's default value here.
    /// </summary>
    public SearchStoreReaderSchema ReaderSchema { get; init; }
    /// <summary>
    /// False unless set explicitly at construction.
    /// </summary>
    public bool ImportLegacyStore { get; init; }
}

/// <summary>Removal of one search-store root.</summary>
public sealed record SearchStoreRootRemoval(string RelativeRoot, Guid OperationId);

/// <summary>Committed search store descriptor.</summary>
public sealed record SearchStoreRootState(
    int Version,
    Guid StoreId,
    SearchStoreEngine Engine,
    string RelativeRoot,
    string SchemaRevision,
    SearchStoreOpenReceipt Receipt,
    IReadOnlyList<SearchStoreRootRemoval> Removals);

/// <summary>Receipt recording that a plugin build opened a specific store.</summary>
public sealed record SearchStoreOpenReceipt(
    Guid OperationId,
    Guid AttemptId,
    Guid StoreId,
    string OwnerPluginId,
    string OwnerVersion,
    string OwnerFingerprint,
    string ServiceBuildDigest,
    bool Committed);

/// <summary>Lifecycle operation marker.</summary>
public sealed record SearchStoreOpenOperation(Guid OperationId);
