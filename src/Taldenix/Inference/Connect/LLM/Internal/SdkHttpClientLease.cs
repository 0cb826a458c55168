using System.Threading;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Borrowed outer client for a generation pipeline; leases one pipeline reference
/// for its entire lifetime and releases it exactly once.
/// </summary>
internal sealed partial class SdkHttpClientLease : HttpClient
{
    private readonly SdkHttpGenerationPool _owner;
    private readonly SdkHttpClientRegistration _registration;
    /// <summary>
    /// 0 or 1; Interlocked ensures the pool reference is released once across concurrent disposals.
    /// </summary>
    private int _disposed;

    /// <summary>Sends through the entry's pipeline, which the pool owns and disposes.</summary>
    internal SdkHttpClientLease(SdkHttpGenerationPool owner, SdkHttpClientRegistration registration)
        : base(registration.Entry.Handler!, disposeHandler: false)
    {
        _owner = owner;
        _registration = registration;
    }

    internal SdkHttpGenerationPool GenerationOwner => _owner;

    /// <summary>
    /// Release resources associated with this lease.
    /// </summary>
    /// <param name="disposing">Whether explicit disposal is in progress.</param>
    protected override void Dispose(bool disposing)
    {
        // Finalizer-path calls are ignored; collected undisposed leases are reclaimed by the
        // pool's reconciliation instead.
        if (!disposing || Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Exception? failure = null;
        try { base.Dispose(true); }
        catch (Exception error)
        {
            failure = error;
            throw;
        }
        finally { _owner.ReleaseClient(this, _registration, failure); }
    }
}
