/*
 * Abstract base for provider-specific options; ToString prints fixed placeholder.
 */
namespace Taldenix.Inference.Common.Realtime;

public abstract record RealtimeProviderOptions
{
    public override string ToString() => "RealtimeProviderOptions { <options> }";
}
