namespace Taldenix.LocalServices;

/// <summary>Another service instance holds the store's lease.</summary>
public sealed class StoreInUseException() : IOException("The service store is in use by another instance.");
