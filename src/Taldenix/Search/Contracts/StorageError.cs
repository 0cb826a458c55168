/*
 * Pairs a storage error kind with an optional message and field name.
 */
namespace Taldenix.Search.Contracts;

public sealed record StorageError(
    StorageErrorKind Kind,
    string? Message = null,
    string? Field = null);
