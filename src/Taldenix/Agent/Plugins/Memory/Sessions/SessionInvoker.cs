/*
 * Declares the asynchronous call shape: an operation name and a byte body in, a byte response out.
 */
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

internal delegate Task<byte[]> SessionInvoker(string operation, byte[] body, CancellationToken cancellationToken);
