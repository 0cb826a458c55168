/*
 * For each destination on the link, this gathers its projects and each project's session list,
 * asks for the sessions over the link, and returns everything as one JSON tool result.
 * Destinations are handled one after another. If a destination fails while its sessions are being
 * read, the remaining destinations are still listed.
 */
using System.Text.Json;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Lists the other instances this one can reach, with their projects and sessions.
/// </summary>
internal sealed class RemoteDestinationsTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var found = new List<object>();
        foreach (var destination in link.Destinations)
        {
            var projects = new List<object>();
            // A null result from TryProjectsAsync becomes an empty list, so the destination still
            // appears, with no projects.
            IReadOnlyList<RemoteProject> list =
                await RemoteTools.TryProjectsAsync(link, destination, cancellationToken).ConfigureAwait(false)
                ?? Array.Empty<RemoteProject>();
            // A failure stops only this destination's project loop. The projects already added
            // stay in its entry.
            try
            {
                foreach (var project in list)
                {
                    var sessions = await link.RequestAsync(destination.ClientId, "sessions.list",
                        new RemoteSessionsList(project.Id), cancellationToken).ConfigureAwait(false);
                    projects.Add(new
                    {
                        project.Id, project.Name, project.ConversationId,
                        sessions = sessions.Expect("sessions").Read<RemoteSessions>().Sessions,
                    });
                }
            }
            catch (Exception exception) when (exception is RemoteUnavailableException or TimeoutException
                or RemoteErrorException)
            {
                // An instance that stops answering for its projects is listed with those read so far.
            }

            // The destination is added whether or not the session loop stopped early, so every
            // destination on the link appears once.
            found.Add(new
            {
                destination.ClientId, destination.Name, destination.Version,
                destination.OperatingSystem, projects,
            });
        }

        return RemoteTools.Json(found);
    }
}
