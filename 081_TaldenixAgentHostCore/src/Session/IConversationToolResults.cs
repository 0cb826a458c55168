using System.Collections.Immutable;

using Taldenix.Persist;
using Taldenix.Agent.Host.Core.Tools;
using Taldenix.Agent.Host.Core.Tools.Builtin;
using Taldenix.Agent.Host.Hosting.Agent;
using Taldenix.Agent.Sdk;

using SdkConversation = Taldenix.Agent.Sdk.Conversation;
using SdkTools = Taldenix.Agent.Sdk.Tools;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Reads stored tool results.
/// </summary>
public interface IConversationToolResults
{
    /// <summary>
    /// Reads one stored result by its identifier.
    /// </summary>
    Task<StoredToolResult> ReadAsync(Guid resultId, CancellationToken cancellationToken = default);
}
