/*
 * Declares a reader that loads one stored tool result by its Guid, with optional cancellation.
 */
using System.Collections.Immutable;

using Taldenix.Persist;
using Taldenix.Agent.Sdk;


namespace Taldenix.Agent.Host.Core.Session;

public interface IConversationToolResults
{
    Task<StoredToolResult> ReadAsync(Guid resultId, CancellationToken cancellationToken = default);
}
