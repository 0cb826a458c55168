namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// The handle of a prepared export the client no longer reads. The
/// session server holds the rows until every reader is done with them;
/// releasing keeps a client that ends early from leaving an export
/// behind.
/// </summary>
public sealed record ExportReleaseArguments(Guid ExportId);
