/*
 * Signals that the named CLI executable could not be started.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class AntigravityCliUnavailableException(string executable, Exception innerException)
    : Exception($"The Antigravity CLI executable '{executable}' could not be started.", innerException);
