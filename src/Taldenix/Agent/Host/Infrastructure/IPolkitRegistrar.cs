using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Registers shell commands with polkit so that an authentication request can be
/// attributed to the conversation that ran the command.
/// </summary>
internal interface IPolkitRegistrar
{
    /// <summary>
    /// Writes the shim that hands polkit's requests over to the helper.
    /// </summary>
    /// <param name="shimDirectory">The directory the shim is written to.</param>
    /// <param name="helper">The helper binary the shim hands over to.</param>
    /// <param name="channelSocket">The owner channel's socket.</param>
    /// <param name="launchPath">The path the shim launches.</param>
    /// <returns>true when the shim was written.</returns>
    bool WriteShim(string shimDirectory, string helper, string channelSocket, string launchPath);

    /// <summary>
    /// Registers the conversation against the process and its command; disposing the
    /// returned registration releases it.
    /// </summary>
    Task<IAsyncDisposable> RegisterAsync(int processId,
        ConversationOwner conversation, string command, CancellationToken cancellationToken);
}
