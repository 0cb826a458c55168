using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// <b>Project editing for a phone.</b><p>
/// The project dialog needs the Harness's folders, icons and models, and a
/// project's configuration, working-copy repositories and chats all live on
/// the Harness. This runs the dialog's requests from a paired phone, carrying
/// over its rules: the primary folder is checked, a changed set of working
/// copies is saved again, and an add remembers the model a chat defaults to.</p></summary>
internal sealed class RemoteProjectEditing(ISessionManager sessions, IHostAdministration administration,
        IFileAccess files, IModelCatalog models, RemoteLink link)
    {
        /// <summary>The requests this handles.</summary>
        private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
        {
            "folders.list", "project.options", "project.read",
            "project.check", "project.add", "project.update",
            "project.remove",
        };

        /// <summary>Whether this handles a request type.</summary>
        /// <param name="type">The type.</param>
        public static bool Handles(string type) => Types.Contains(type);

        /// <summary>Handles one project request.</summary>
        /// <param name="from">The device that sent it.</param>
        /// <param name="message">The request.</param>
        /// <param name="cancellationToken">Ends the request with the link.</param>
        public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
        {
            switch (message.Type)
            {
                case "folders.list":
                    // Reading and access errors from FoldersAsync propagate as exceptions rather
                    // than a reply.
                    await ReplyAsync(from, message, "folders",
                            await FoldersAsync(message.Read<RemoteFoldersList>().Path, cancellationToken)
                                .ConfigureAwait(false), cancellationToken)
                        .ConfigureAwait(false);
                    break;

                case "project.options":
                    // The Harness's own catalogs, so the phone's pickers match it.
                    IReadOnlyList<ModelChoice> choices = await models.ListAsync(cancellationToken).ConfigureAwait(false);
                    await ReplyAsync(from, message, "project.options",
                        new RemoteProjectOptions(
                            [.. ProjectIcons.Catalog.Select(icon => new RemoteProjectIcon(
                                icon.Key, icon.Value.ViewBox, icon.Value.Markup))],
                            [.. choices.Select(choice => new RemoteModelOption(
                                Route(choice.Route), choice.Label))]), cancellationToken).ConfigureAwait(false);
                    break;

                case "project.read":
                    await ProjectAsync(from, message,
                            message.Read<RemoteProjectRead>().ProjectId, cancellationToken)
                        .ConfigureAwait(false);
                    break;

                case "project.check":
                    RemoteProjectCheck request = message.Read<RemoteProjectCheck>();
                    await ReplyAsync(from, message, "project.check",
                            new RemoteProjectChecked(await CheckAsync(request.WorkspaceRepositories,
                                request.WorkingDirectory, request.GrantedDirectories, cancellationToken)
                                .ConfigureAwait(false)), cancellationToken)
                        .ConfigureAwait(false);
                    break;

                case "project.add":
                    Guid added = await AddAsync(message.Read<RemoteProjectEdit>(), cancellationToken)
                        .ConfigureAwait(false);
                    // The reply is the saved project as read back, not the edit the phone sent.
                    await ProjectAsync(from, message, added, cancellationToken).ConfigureAwait(false);
                    break;

                case "project.update":
                    Guid updated =
                        await UpdateAsync(message.Read<RemoteProjectEdit>(), cancellationToken).ConfigureAwait(false);
                    await ProjectAsync(from, message, updated, cancellationToken).ConfigureAwait(false);
                    break;

                case "project.remove":
                    RemoteProjectRemove remove = message.Read<RemoteProjectRemove>();
                    // Reading first makes an unknown id fail with KeyNotFoundException before
                    // anything is deleted or archived.
                    await ReadAsync(remove.ProjectId, cancellationToken).ConfigureAwait(false);
                    // Deleting removes the project's transcripts; otherwise the project is only
                    // archived.
                    if (remove.DeleteTranscripts)
                    {
                        await sessions.DeleteProjectAsync(remove.ProjectId, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        await sessions.ArchiveProjectAsync(remove.ProjectId, cancellationToken).ConfigureAwait(false);
                    }

                    await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                default:
                    // Callers should check Handles first; any other type is rejected.
                    throw new ArgumentException($"The request type {message.Type} is not a project request.");
            }
        }

        /// <summary>One folder listing, for browsing the Harness.</summary>
        /// <param name="requested">The folder, when it differs from home.</param>
        /// <param name="cancellationToken">Ends with the request.</param>
        internal async Task<RemoteFolders> FoldersAsync(string? requested, CancellationToken cancellationToken)
        {
            // A blank or missing path means the home folder; any other path is trimmed before it
            // is checked.
            string path = string.IsNullOrWhiteSpace(requested)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : requested.Trim();
            // GetFolderPath returns an empty string when the profile folder cannot be found.
            if (path.Length == 0) throw new ArgumentException("That Harness has no home folder; type a folder's path.");
            if (!Path.IsPathFullyQualified(path)) throw new ArgumentException($"{path} is not an absolute path.");
            // Resolves dots and drops a trailing separator, so the reply's path and its parent are
            // in one spelling.
            path = Folder(path);
            IFileScope scope = await files.ForApplicationAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                FileEntry? target = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false);
                // A missing entry and a file both fail here, so only an existing folder is listed.
                if (target is not { Kind: FileEntryKind.Directory })
                {
                    throw new KeyNotFoundException($"{path} is not a folder on that Harness.");
                }

                // Hidden dot-folders are skipped, and names are sorted without regard to case so
                // the listing reads alphabetically.
                FileEntry[] entries = [.. (await scope.ListAsync(path, cancellationToken).ConfigureAwait(false))
                    .Where(entry => entry.Kind == FileEntryKind.Directory && !entry.Name.StartsWith('.'))
                    .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)];

                // A huge folder is trimmed rather than sent whole.
                const int cap = 1_000;
                // The parent is null at a root, and the last value counts what was left out, zero
                // when the folder fits: 1,250 subfolders send 1,000 and report 250.
                return new RemoteFolders(path, Path.GetDirectoryName(path),
                    [.. entries.Take(cap).Select(entry => new RemoteFolder(entry.Name, entry.Path))],
                    Math.Max(0, entries.Length - cap));
            }
            catch (UnauthorizedAccessException)
            {
                throw new InvalidOperationException($"That Harness may not read {path}.");
            }
        }

        /// <summary>Adds a project from a phone's dialog.</summary>
        /// <param name="edit">The project.</param>
        /// <param name="cancellationToken">Ends with the request.</param>
        private async Task<Guid> AddAsync(RemoteProjectEdit edit, CancellationToken cancellationToken)
        {
            // An id here would mean an edit, so add refuses it rather than create a second
            // project.
            if (edit.ProjectId is not null)
            {
                throw new ArgumentException("A new project has no project id; project.update changes a project.");
            }

            string primary = await PrimaryAsync(edit.WorkingDirectory, cancellationToken).ConfigureAwait(false);
            // Only used for its name, when the phone leaves the name blank.
            ProjectCreate suggested = ProjectCreate.ForDirectory(primary);
            ProjectSnapshot added = await sessions.AddProjectAsync(new ProjectCreate(
                string.IsNullOrWhiteSpace(edit.Name) ? suggested.Name : edit.Name.Trim(), primary,
                Granted(edit, primary), Instructions(edit.Instructions),
                Model(edit.DefaultModel), Mode(edit.FilePermission))
            {
                AgentName = edit.AgentName, Icon = edit.Icon, Color = edit.Color,
                ReadDirectories = edit.ReadDirectories,
            }, cancellationToken).ConfigureAwait(false);

            // The working-copy repositories are saved only when there are any.
            if (edit.WorkspaceRepositories.Count > 0)
            {
                await administration.SaveWorkspaceRepositoriesAsync(added.Id, edit.WorkspaceRepositories,
                    cancellationToken).ConfigureAwait(false);
            }

            return added.Id;
        }

        /// <summary>Changes a project from a phone's dialog.</summary>
        /// <param name="edit">The project.</param>
        /// <param name="cancellationToken">Ends with the request.</param>
        private async Task<Guid> UpdateAsync(RemoteProjectEdit edit, CancellationToken cancellationToken)
        {
            Guid projectId = edit.ProjectId
                             ?? throw new ArgumentException("project.update needs the project's id.");
            // Read first so an unknown id fails before the folder is checked or repositories are
            // saved.
            ProjectSnapshot project = await ReadAsync(projectId, cancellationToken).ConfigureAwait(false);
            // The folder is checked before anything is saved, so a bad folder leaves the project
            // unchanged.
            string primary = await PrimaryAsync(edit.WorkingDirectory, cancellationToken).ConfigureAwait(false);

            // Only a different set is saved again.
            if (!(await administration.ReadWorkspaceRepositoriesAsync(projectId, cancellationToken)
                    .ConfigureAwait(false)).SequenceEqual(edit.WorkspaceRepositories, StringComparer.Ordinal))
            {
                await administration.SaveWorkspaceRepositoriesAsync(projectId, edit.WorkspaceRepositories,
                    cancellationToken).ConfigureAwait(false);
            }

            // An unchanged route keeps the stored selection as it is, so only a model the phone
            // actually changed becomes a fresh selection; a null route clears the default.
            ModelSelection? defaultModel = project.DefaultModel is { } existing && Route(existing.Route) == edit.DefaultModel
                ? existing : Model(edit.DefaultModel);
            await sessions.UpdateProjectAsync(new ProjectUpdate(projectId,
                    string.IsNullOrWhiteSpace(edit.Name) ? project.Name : edit.Name.Trim(),
                    Granted(edit, primary), Instructions(edit.Instructions), defaultModel,
                    Mode(edit.FilePermission))
                {
                    WorkingDirectory = primary, AgentName = edit.AgentName, Icon = edit.Icon, Color = edit.Color,
                    ReadDirectories = edit.ReadDirectories,
                }, cancellationToken)
                .ConfigureAwait(false);
            return projectId;
        }

        /// <summary>A project with its Harness facts, for the dialog.</summary>
        /// <param name="from">The device that asked.</param>
        /// <param name="message">The request to answer.</param>
        /// <param name="projectId">The project.</param>
        /// <param name="cancellationToken">Ends with the request.</param>
        private async Task ProjectAsync(string from, RemoteMessage message, Guid projectId,
            CancellationToken cancellationToken)
        {
            ProjectSnapshot project = await ReadAsync(projectId, cancellationToken).ConfigureAwait(false);
            // The primary folder is sent on its own, so it is left out of the granted list;
            // Granted drops it again when the dialog sends the list back.
            string[] granted = [.. project.GrantedDirectories.Where(path => path != project.WorkingDirectory)];

            // Each repository is checked afresh for the dialog.
            IReadOnlyList<string> configured = await administration.ReadWorkspaceRepositoriesAsync(
                projectId, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<RemoteWorkspaceRepository> workspace = await CheckAsync(
                    configured, project.WorkingDirectory, granted, cancellationToken)
                .ConfigureAwait(false);

            // The dialog lists the project's archived chats.
            IReadOnlyList<SessionSnapshot> archived = await sessions.ListSessionsAsync(projectId,
                    showArchived: true, ConversationKind.Session, cancellationToken)
                .ConfigureAwait(false);
            await ReplyAsync(from, message, "project", new RemoteProjectDetail(project.Id,
                project.Name, project.AgentName, project.Icon, project.Color, project.Instructions,
                project.WorkingDirectory, granted, project.DefaultModel is { } chosen ? Route(chosen.Route) : null,
                project.FilePermission.ToString(), workspace,
                [.. archived.Where(session => session.Archived)
                    .Select(session => new RemoteArchivedSession(session.Id, session.Title))])
            {
                ReadDirectories = project.ReadDirectories,
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Each entry checked against the server's working copy.</summary>
        /// <param name="entries">The requests.</param>
        /// <param name="primary">The primary folder.</param>
        /// <param name="granted">The granted folders.</param>
        /// <param name="cancellationToken">Ends with the request.</param>
        private async Task<IReadOnlyList<RemoteWorkspaceRepository>> CheckAsync(IReadOnlyList<string> entries,
            string primary, IReadOnlyList<string> granted, CancellationToken cancellationToken)
        {
            List<RemoteWorkspaceRepository> results = [];
            // The primary folder goes first, ahead of the granted folders, in the folders each
            // repository is checked against.
            results.AddRange((await administration.CheckWorkspaceRepositoriesAsync(entries, [primary, .. granted],
                    cancellationToken).ConfigureAwait(false))
                .Select(entry => new RemoteWorkspaceRepository(entry.Entry, entry.Repository, entry.Base, entry.Problem)));
            return results;
        }

        /// <summary>Reads a project from the Harness.</summary>
        /// <param name="projectId">The project.</param>
        /// <param name="cancellationToken">Ends with the request.</param>
        private async Task<ProjectSnapshot> ReadAsync(Guid projectId, CancellationToken cancellationToken) =>
            await sessions.GetProjectAsync(projectId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("That Harness has no such project.");

        /// <summary>
        /// Checks the primary folder against the Harness.
        /// </summary>
        /// <param name="requested">The folder a phone sent.</param>
        /// <param name="cancellationToken">Ends with the request.</param>
        private async Task<string> PrimaryAsync(string? requested, CancellationToken cancellationToken)
        {
            // The path must be absolute once trimmed; a relative one would resolve against the
            // Harness's current folder.
            if (string.IsNullOrWhiteSpace(requested) || !Path.IsPathFullyQualified(requested.Trim()))
            {
                throw new ArgumentException("Choose the project's folder on that Harness.");
            }

            // The folder is stored in this spelling, so Granted can compare against it.
            string primary = Folder(requested.Trim());
            IFileScope scope = await files.ForApplicationAsync(cancellationToken).ConfigureAwait(false);
            FileEntry? entry = await scope.GetInfoAsync(primary, cancellationToken).ConfigureAwait(false);
            if (entry is not { Kind: FileEntryKind.Directory })
            {
                throw new ArgumentException($"{primary} is not a folder on that Harness.");
            }

            return primary;
        }

        /// <summary>A folder in its comparable spelling.</summary>
        /// <param name="path">The path.</param>
        private static string Folder(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        /// <summary>The granted folders, distinct and not the primary folder.</summary>
        /// <param name="edit">The project.</param>
        /// <param name="primary">The primary folder.</param>
        private static string[] Granted(RemoteProjectEdit edit, string primary) =>
        [.. edit.GrantedDirectories.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => path.Trim())
            .Where(path => path != primary)
            .Distinct(StringComparer.Ordinal)];

        /// <summary>A description's text, or none.</summary>
        /// <param name="text">What was typed.</param>
        private static string? Instructions(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        /// <summary>A phone's model choice as the Harness's selection.</summary>
        /// <param name="route">The choice.</param>
        private static ModelSelection? Model(RemoteModelRoute? route) =>
            route is null ? null : new ModelSelection(new ModelRoute(route.ConnectionId, route.ProviderId, route.ModelId));

        /// <summary>A model route for the wire.</summary>
        /// <param name="route">The route.</param>
        private static RemoteModelRoute Route(ModelRoute route) =>
            new(route.ConnectionId, route.ProviderId, route.ModelId);

        /// <summary>A permission mode by name.</summary>
        /// <param name="mode">What a phone sent.</param>
        private static PermissionMode Mode(string mode)
        {
            // Three checks: TryParse also accepts numbers and comma lists, IsDefined rejects a
            // number with no member, and the remote list keeps the phone to the modes it may
            // choose. Case must match exactly.
            if (!Enum.TryParse(mode, ignoreCase: false, out PermissionMode parsed) || !Enum.IsDefined(parsed)
                || !RemotePermissionModes.All.Contains(mode))
            {
                throw new ArgumentException($"{mode} is not a permission mode: use ReadOnly, ReadWrite or FullAccess.");
            }

            return parsed;
        }

        /// <summary>Replies to a request.</summary>
        private Task ReplyAsync(string to, RemoteMessage request, string type, object body, CancellationToken cancellationToken) =>
            link.SendAsync(to, type, body, request.Id, cancellationToken);
    }
