namespace Taldenix.Search.Service.Storage;

// Raised by the bounded statements once the caller's time is gone; WithinAsync turns it
// into an abandoned, null result.
internal sealed class StoreTimeExpired : Exception {
    /// <summary>
    /// Carries no details: the expiry is the only information passed on.
    /// </summary>
    public StoreTimeExpired() : base("The statement did not finish within the time the request allowed.") {
    }
}
