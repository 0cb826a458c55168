/*
 * Wraps a StorageError in an exception that uses the error's message and keeps the error readable
 * through Error.
 */
namespace Taldenix.Search.Service.Storage;

internal sealed class StorageFailure : Exception {
    private Taldenix.Search.Contracts.StorageError error;

    internal StorageFailure(Taldenix.Search.Contracts.StorageError error) : base(error.Message) => this.error = error;

    internal Taldenix.Search.Contracts.StorageError Error => error;
}
