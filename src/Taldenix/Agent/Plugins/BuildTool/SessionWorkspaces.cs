/*
 * Finds the build workspaces of a conversation's session and reads the configuration of one of
 * them, returning a readable failure message instead of throwing for the expected error cases.
 * ListAsync resolves the owner's file scope, checks that the host can start processes, and
 * canonicalizes the session's working directory. It then keeps that root and each immediate
 * subfolder that holds a `.agent-ds/project.json` file. ConfigurationAsync checks that a requested
 * path is a folder and hands it to BuildDiscovery. ReadAsync runs the two in order, using the
 * session's Default when no folder is requested.
 */
using System.IO;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

internal static class SessionWorkspaces
{
    internal static async Task<(SessionWorkspace? Workspace, string? Failure)> ListAsync(
        BuildToolServices services,
        IFileAccess files,
        ConversationOwner owner,
        CancellationToken cancellationToken)
    {
        // A null scope means the session no longer exists, so nothing else is attempted.
        var scope = await CommandOwners.ScopeAsync(files, services.Sessions, owner, cancellationToken)
            .ConfigureAwait(false);
        if (scope is null)
            return (null, "The session is gone, so its workspace cannot be built.");
        // Process capability is checked before the snapshot is read, so a host that cannot run
        // builds fails early with its own reason appended.
        var blocked = services.Processes.Capabilities.UnavailableReason;
        if (blocked is not null)
            return (null, "The host cannot start processes: " + blocked);
        var info = await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var directory = info.WorkingDirectory;
        if (directory is null)
            return (null, "The session has no working directory to build.");
        try
        {
            // Every workspace path is combined from this canonical root, so all listed paths share
            // its form rather than the raw working-directory text.
            var root = (await CanonicalPath.ResolveAsync(scope, directory, cancellationToken)
                .ConfigureAwait(false)).Path;
            var workspaces = new List<string>();
            // The root is probed first, so when it qualifies it is always the first workspace in
            // the list.
            if (await DefinesAsync(scope, root, cancellationToken).ConfigureAwait(false))
                workspaces.Add(root);
            // Only direct child directories are probed, not deeper ones, and ordinal name ordering
            // makes the list the same whatever order the scope enumerates in.
            foreach (var entry in (await scope.ListAsync(root, cancellationToken).ConfigureAwait(false))
                         .Where(static entry => entry.Kind == FileEntryKind.Directory)
                         .OrderBy(static entry => entry.Name, StringComparer.Ordinal))
            {
                var path = Path.Combine(root, entry.Name);
                if (await DefinesAsync(scope, path, cancellationToken).ConfigureAwait(false))
                    workspaces.Add(path);
            }
            return (new SessionWorkspace(scope, root, workspaces), null);
        }
        catch (UnauthorizedAccessException)
        {
            // The message quotes the working directory as the snapshot gave it, not the canonical
            // form.
            return (null, directory + " is outside this conversation's permissions.");
        }
        catch (Exception exception) when (exception is ArgumentException or IOException)
        {
            // Only these exception types become failure messages; any other exception propagates
            // to the caller.
            return (null, exception.Message);
        }
    }

    internal static async Task<(WorkspaceConfiguration? Configuration, string? Failure)> ConfigurationAsync(
        IFileScope scope,
        string requested,
        CancellationToken cancellationToken)
    {
        try
        {
            var canonical = await CanonicalPath.ResolveAsync(scope, requested, cancellationToken)
                .ConfigureAwait(false);
            // A missing entry (null) and an entry that is a file both produce the same "not a
            // folder" message.
            if (canonical.Entry is not { Kind: FileEntryKind.Directory })
                return (null, requested + " is not a folder.");
            return (await BuildDiscovery.ReadConfigurationAsync(scope, canonical.Path, cancellationToken)
                .ConfigureAwait(false), null);
        }
        catch (UnauthorizedAccessException)
        {
            return (null, requested + " is outside this conversation's permissions.");
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidDataException or IOException)
        {
            return (null, exception.Message);
        }
    }

    /// <summary>
    /// When listing fails, configuration is never read and all three values but the failure are
    /// null. When only configuration fails, the session is still returned next to the failure.
    /// </summary>
    internal static async Task<(SessionWorkspace? Session, WorkspaceConfiguration? Configuration, string? Failure)>
        ReadAsync(
            BuildToolServices services,
            IFileAccess files,
            ConversationOwner owner,
            string? requested,
            CancellationToken cancellationToken)
    {
        var (session, failure) = await ListAsync(services, files, owner, cancellationToken)
            .ConfigureAwait(false);
        if (session is null)
            return (null, null, failure);
        (var configuration, failure) = await ConfigurationAsync(
            session.Scope, requested ?? session.Default, cancellationToken).ConfigureAwait(false);
        return (session, configuration, failure);
    }

    /// <summary>
    /// A folder defines a workspace only when the marker path exists as a file; a directory with
    /// that name does not count.
    /// </summary>
    private static async Task<bool> DefinesAsync(
        IFileScope scope, string folder, CancellationToken cancellationToken)
    {
        var marker = await scope.GetInfoAsync(
            Path.Combine(folder, ".agent-ds", "project.json"),
            cancellationToken).ConfigureAwait(false);
        return marker is { Kind: FileEntryKind.File };
    }
}
