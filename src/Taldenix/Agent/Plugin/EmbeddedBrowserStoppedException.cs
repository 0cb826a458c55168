/*
 * Defines an InvalidOperationException subtype, so existing handlers for that base type also catch
 * it.
 */
namespace Taldenix.Agent.Plugin;

public sealed class EmbeddedBrowserStoppedException(string message) : InvalidOperationException(message);
