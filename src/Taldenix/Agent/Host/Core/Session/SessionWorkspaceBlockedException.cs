/*
 * An IOException subtype carrying only a message, named for blocked workspaces.
 */
namespace Taldenix.Agent.Host.Core.Session;

internal sealed class SessionWorkspaceBlockedException(string message) : System.IO.IOException(message);
