/*
 * Declares the data a remote session exchanges about projects: a model route of connection,
 * provider and model ids, a lookup by project id, and a project's full detail with directories,
 * default model, file permission, repositories and archived sessions. Permission modes are plain
 * strings with three known constants and display labels.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Threading.Channels;
using Taldenix.OAuthBroker.Client;
using Taldenix.Encryption.Relay;

namespace Taldenix.Agent.Remote;

public sealed record RemoteModelRoute(string ConnectionId, string ProviderId, string ModelId);

public static class RemotePermissionModes
{
    public const string ReadOnly = "ReadOnly";
    /// <summary>
    /// The Workspace mode is stored as the string ReadWrite, while Name shows it as Workspace.
    /// </summary>
    public const string Workspace = "ReadWrite";
    public const string Full = "FullAccess";
    public static IReadOnlyList<string> All { get; } = [ReadOnly, Workspace, Full];
    /// <summary>
    /// Name gives the display label for a mode, and any string
    /// outside the three constants comes back unchanged, so unknown modes still display.
    /// </summary>
    public static string Name(string mode) => mode switch { ReadOnly => "Read only", Workspace => "Workspace", Full => "Full access", _ => mode };
}

public sealed record RemoteProjectRead(Guid ProjectId);

public sealed record RemoteProjectDetail(
    Guid Id,
    string Name,
    string AgentName,
    string Icon,
    string Color,
    string Instructions,
    string WorkingDirectory,
    IReadOnlyList<string> GrantedDirectories,
    RemoteModelRoute DefaultModel,
    string FilePermission,
    IReadOnlyList<RemoteWorkspaceRepository> WorkspaceRepositories,
    IReadOnlyList<RemoteArchivedSession> ArchivedSessions)
{
    /// <summary>
    /// Sits outside the constructor with an init default, so a detail built without it carries an
    /// empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> ReadDirectories { get; init; } = [];
}

public sealed record RemoteWorkspaceRepository(string Entry, string Repository, string Base, string Problem);
public sealed record RemoteArchivedSession(Guid Id, string Title);
