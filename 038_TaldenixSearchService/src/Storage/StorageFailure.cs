namespace Taldenix.Search.Service.Storage;

internal sealed class StorageFailure : Exception {
    private Taldenix.Search.Contracts.StorageError error;

    /// <summary>
    /// The storage error this failure carries.
    /// </summary>
    internal Taldenix.Search.Contracts.StorageError Error => error;
}
