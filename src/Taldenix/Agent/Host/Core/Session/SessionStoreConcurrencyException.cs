/*
 * Exception that carries only a message and derives from InvalidOperationException, so catch
 * blocks for that base type also catch it.
 */
namespace Taldenix.Agent.Host.Core.Session;

public sealed class SessionStoreConcurrencyException : InvalidOperationException
{
    public SessionStoreConcurrencyException(string message) : base(message) { }
}
