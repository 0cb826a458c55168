namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Links one outer client to the generation it retains without keeping the client alive.
/// </summary>
internal sealed class SdkHttpClientRegistration
{
    /// <summary>
    /// Create a registration for a client of the given generation.
    /// </summary>
    /// <param name="entry">Generation the client retains.</param>
    public SdkHttpClientRegistration(SdkHttpPipelineEntry entry)
    {
        Entry = entry;
    }

    /// <summary>
    /// Generation retained by the registered client.
    /// </summary>
    internal SdkHttpPipelineEntry Entry { get; }

    /// <summary>
    /// Weak reference to the registered outer client.
    /// </summary>
    internal WeakReference<SdkHttpClientLease> Client { get; set; }
}
