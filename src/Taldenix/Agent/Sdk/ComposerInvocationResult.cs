namespace Taldenix.Agent.Sdk
{
    /// <summary>
    /// The host-owned outcome of activating a revalidated composer entry.
    /// The SDK carries no provider, session, transcript, storage, or network policy.
    /// </summary>
    public sealed record ComposerInvocationResult(PreparedPrompt Prompt, string? Message = null);
}
