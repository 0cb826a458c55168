/*
 * Resolves the tool's path argument against the caller's working directory, checks the file
 * through the caller's file access, then asks the right panels to open the plugin's "git" panel
 * with a GitDiffArguments payload. The panel's open status becomes the tool's message, and the
 * listed argument, lookup and file exceptions become error results instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>
/// The agent's `git_diff` tool: shows a file's diff (against another reference when one is given)
/// in the Git panel. The file is checked via <c>Files.GetInfoAsync</c> before the panel is opened.
/// </summary>
internal sealed class GitDiffTool : IAgentToolHandler
{
    private PluginContext plugin;

    public GitDiffTool(PluginContext plugin)
    {
        this.plugin = plugin;
    }

    /// <inheritdoc>
    /// Arguments: `path` (string, required), `gitReference` (string, optional).
    /// </inheritdoc>
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input,
        AgentToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        try
        {
            // A missing `path` throws KeyNotFoundException and a non-string value throws
            // InvalidOperationException; both are caught below.
            string path = input.GetProperty("path").GetString()!;
            // A JSON null yields no reference, but a number or other non-string throws
            // InvalidOperationException.
            string? reference = input.TryGetProperty("gitReference", out JsonElement referenceElement)
                ? referenceElement.GetString() : null;
            FileScopeSnapshot scope = await context.Files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
            string working = scope.WorkingDirectory
                ?? throw new IOException("The caller has no working directory.");
            // Relative paths join the working directory, so "src/a.cs" under "/repo" becomes
            // "/repo/src/a.cs"; absolute paths are kept.
            string full = Path.GetFullPath(path, working);
            // The result is unused; only its exceptions matter, and they occur before any panel
            // opens.
            await context.Files.GetInfoAsync(full, cancellationToken).ConfigureAwait(false);

            GitDiffArguments arguments = new(Guid.NewGuid(), context.Owner.Id, full, reference);
            PanelOpenResult result = await plugin.RightPanels.OpenAsync(
                new PanelInvocation(new ContributionKey(plugin.Plugin.Id, "git"),
                    new SurfaceScopeContext(context.ProjectId, context.OriginatingSessionId), arguments.ToJson()),
                cancellationToken).ConfigureAwait(false);
            // Staged counts as success, since the request waits for the shell.
            return result.Status switch
            {
                PanelOpenStatus.Opened => AgentToolResult.Ok("Opened the diff of " + Path.GetRelativePath(working, full) + " in the Git panel."),
                PanelOpenStatus.Staged => AgentToolResult.Ok("Diff requested; the Git panel opens it when the shell is available."),
                _ => AgentToolResult.Error(result.Diagnostic ?? "Git panel unavailable."),
            };
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException
            or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            // Other exception types propagate to the caller.
            return AgentToolResult.Error(exception.Message);
        }
    }
}
