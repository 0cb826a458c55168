/*
 * Exposes two agent tools, workspace and worktree, that share one handler; a flag chosen at
 * construction picks which tool the handler serves. ExecuteAsync first normalizes the action and
 * checks the fields that action needs. It then refuses background workers and resolves the
 * repository or checks that the path lies inside the session's directories. Repair goes straight
 * to the session manager; create must first be approved through a blocking confirmation prompt.
 * Every outcome becomes a tool result that carries either a diagnostic or readable lines, and the
 * turn ends only when a select actually moves the session.
 */
namespace Taldenix.Agent.Plugins.AgenticWorktree;

using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

// Moves a session between workspaces. The session manager owns the worktrees and the next turn.
// This tool owns the confirmation prompt and the input and output shape.
internal static class WorktreeToolDefinitions
{
	/// <summary>
	/// These names serve as the tool names and as the noun in prompt and refusal texts. The
	/// Workspace name is also filled into the recovery hint of NotApproved.
	/// </summary>
	public const string Workspace = "workspace";
	public const string Worktree = "worktree";

	/// <summary>
	/// Only action is required by the schema; the other fields are checked per action in
	/// ExecuteAsync. Filesystem-modifying, sequential execution keeps two workspace moves from
	/// running at once.
	/// </summary>
	public static AgentToolDefinition WorkspaceDefinition { get; } = new(
		WorktreeToolDefinitions.Workspace,
		"Moves this session between workspaces, or repairs one. select takes an existing " +
		"workspace's absolute path and changes no Git state. create makes a branch and worktrees " +
		"of the project's repositories from their configured bases or HEAD. It asks confirmation; " +
		"create only on explicit user request, since the session already has a workspace. create " +
		"grants the folders without moving this session or ending its turn; select moves it in a " +
		"new turn. repair deletes nothing: it stashes each worktree's changes, re-creates missing " +
		"or broken configured worktrees, moves other top-level entries into " +
		"tmp/repaired-<timestamp>, and restores the stashes. repair takes path, default this " +
		"session's workspace, and moves no session: select it afterwards. Repair after a select " +
		"warning, or missing worktrees. Deleting a session removes its workspace. Sessions only.",
		ToolSchemas.Input(
			new JsonObject
			{
				["action"] = ToolSchemas.Enum(["create", "select", "repair"]),
				["branch"] = ToolSchemas.Text(),
				["base"] = ToolSchemas.Text(),
				["path"] = ToolSchemas.Text(),
			},
			"action"),
		OutputSchema: null,
		Effect: ToolEffect.FilesystemModifying,
		RequiresSequentialExecution: true);

	/// <summary>
	/// Unlike the workspace definition, this one accepts repository and offers no repair action.
	/// </summary>
	public static AgentToolDefinition WorktreeDefinition { get; } = new(
		WorktreeToolDefinitions.Worktree,
		"Move this session into one Git worktree. select takes an existing worktree's absolute " +
		"path and changes no Git state. create makes a worktree on a new branch of any Git " +
		"repository inside this session's directories; a folder inside a repository names " +
		"that repository. The worktree goes in this session's workspace folder. To branch every " +
		"project repository at once, use workspace. Create only on explicit user request, " +
		"followed by the tool's confirmation. repository defaults to Primary, base to HEAD. " +
		"Create grants the folder without moving this session or ending its turn; select moves " +
		"it and continues in a new turn. Sessions only.",
		ToolSchemas.Input(
			new JsonObject
			{
				["action"] = ToolSchemas.Enum(["create", "select"]),
				["branch"] = ToolSchemas.Text(),
				["repository"] = ToolSchemas.Text(),
				["base"] = ToolSchemas.Text(),
				["path"] = ToolSchemas.Text(),
			},
			"action"),
		OutputSchema: null,
		Effect: ToolEffect.FilesystemModifying,
		RequiresSequentialExecution: true);
}

/// <summary>
/// The workspace flag chooses the tool this instance serves. It decides whether repair is accepted,
/// whether repository is read, which create call the session manager gets, and the wording of the
/// prompt and refusals.
/// </summary>
internal sealed class WorktreeTool(
	ToolImplementation implementation,
	ISessionManager sessions,
	IPrompts prompts,
	bool workspace) : IAgentToolHandler
{
	/// <summary>
	/// Appended only to a select that reports a move, matching the EndsTurn rule at the end of
	/// ExecuteAsync.
	/// </summary>
	private const string Moving = "This session moves there when this turn ends, and the application starts the next turn there.";

	private string Noun => workspace ? WorktreeToolDefinitions.Workspace : WorktreeToolDefinitions.Worktree;

	public async ValueTask<AgentToolResult> ExecuteAsync(
		JsonElement input,
		AgentToolExecutionContext context,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(context);

		// Labels every result, including refusals. For example, branch "feat" with path "/w" gives
		// "feat", and a select with only path "/w" gives "/w".
		var target = ToolFields.OptionalText(input, "branch") ??
			ToolFields.OptionalText(input, "path") ??
			"request";
		// Inputs containing NUL characters are refused before any field is interpreted.
		if (ToolInputRules.RejectNul(input) is { } nul)
		{
			return this.Refuse(context, target, nul);
		}

		// An unknown action stays "select". Only the workspace tool repairs.
		var actionText = ToolFields.Text(input, "action");
		// For example, "repair" sent to the worktree tool becomes "select" and then fails unless
		// an absolute path is given.
		var action = actionText == "create"
			? "create"
			: workspace && actionText == "repair"
				? "repair"
				: "select";
		string? branch = null;
		string? repository = null;
		string? origin = null;
		// An empty path means no path was given; the containment check and the repair call both
		// test its length rather than null.
		var path = string.Empty;
		if (action == "repair")
		{
			// Absent means this session's own workspace.
			if (ToolFields.OptionalText(input, "path") is { } repairRoot)
			{
				// A relative repair path is refused here, before any containment check runs.
				if (!Path.IsPathFullyQualified(repairRoot))
				{
					return this.Refuse(context, target, ToolErrors.InvalidInput("path", "must be an absolute path"));
				}

				path = repairRoot;
			}
		}
		else if (action == "create")
		{
			// Branch is required only for create; base and repository stay optional.
			if (ToolFields.OptionalText(input, "branch") is not { } createBranch)
			{
				return this.Refuse(context, target, ToolErrors.InvalidInput("branch", "must be a non-empty string"));
			}

			branch = createBranch;
			// The project tool only names a branch; it does not choose one project's repository.
			repository = workspace ? null : ToolFields.OptionalText(input, "repository");
			// A null base is passed on as null, and the approval text then names each repository's
			// base or HEAD.
			origin = ToolFields.OptionalText(input, "base");
		}
		else
		{
			if (ToolFields.OptionalText(input, "path") is not { } selected)
			{
				return this.Refuse(context, target, ToolErrors.InvalidInput("path", "must be a non-empty string"));
			}

			path = selected;
			// Select requires both presence and an absolute path, in that order, each with its own
			// message.
			if (!Path.IsPathFullyQualified(path))
			{
				return this.Refuse(context, target, ToolErrors.InvalidInput("path", "must be an absolute path"));
			}
		}

		// A background worker runs in its own worktree.
		if (context.OriginatingSessionId is not null)
		{
			// The with expression keeps the Unsupported message but marks the status as Refused.
			return this.Refuse(
				context,
				target,
				ToolErrors.Unsupported("a background worker already runs in its own worktree") with
				{
					Status = ToolStatus.Refused,
				});
		}

		// A selected repository is resolved to its repository root.
		if (repository is not null)
		{
			(repository, var repositoryProblem) = await GitRepositories.ResolveAsync(
				context,
				"repository",
				repository,
				ToolEffect.ConfigurationRead,
				cancellationToken).ConfigureAwait(false);
			if (repositoryProblem is not null)
			{
				return this.Refuse(context, target, repositoryProblem);
			}
		}
		else if (path.Length > 0)
		{
			// A path must lie inside this session's directories.
			if ((await CanonicalPath.ResolveCheckedAsync(context, "path", path, ToolEffect.Read, cancellationToken).ConfigureAwait(false))
				.Diagnostic is { } containmentProblem)
			{
				return this.Refuse(context, target, containmentProblem);
			}
		}

		// Repair needs no approval: it deletes nothing.
		if (action == "repair")
		{
			// Only cancellation is caught here; an absent path reaches the manager as null,
			// meaning this session's own workspace.
			SessionRepairOutcome repair;
			try
			{
				repair = await sessions
					.RepairSessionWorkspaceAsync(context.Owner.Id, path.Length > 0 ? path : null, cancellationToken)
					.ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				return this.Refuse(context, target, ToolErrors.Cancelled());
			}

			return Repaired(context, target, repair);
		}

		SessionWorkspaceOutcome outcome;
		try
		{
			// Creating asks the user for approval first.
			if (action == "create" && !await ApprovedAsync(
				context.Owner.Id,
				branch!,
				repository,
				origin,
				cancellationToken).ConfigureAwait(false))
			{
				return this.Refuse(context, target, NotApproved(target));
			}

			// Both tools use the same select call; only create differs, and the workspace create
			// passes no repository.
			outcome = action == "select"
				? await sessions
					.SelectSessionWorktreeAsync(context.Owner.Id, path, cancellationToken)
					.ConfigureAwait(false)
				: workspace
					? await sessions
						.StartSessionWorkspaceAsync(context.Owner.Id, branch, origin, cancellationToken)
						.ConfigureAwait(false)
					: await sessions
						.StartSessionWorktreeAsync(context.Owner.Id, branch, repository, origin, cancellationToken)
						.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return this.Refuse(context, target, ToolErrors.Cancelled());
		}

		// These data fields are set before the failure check, so a failed result still reports
		// what the manager returned.
		var builder = new ToolResultBuilder(implementation, context.AvailableTools, target);
		builder.Data["action"] = action;
		builder.Data["workspace"] = outcome.Workspace;
		builder.Data["worktrees"] = ToolSchemas.Values(outcome.Worktrees);
		builder.Data["branch"] = outcome.Branch;
		builder.Data["moves"] = outcome.Moves;
		if (outcome.Failure is { } failure)
		{
			// Keeps the diagnostic readable when the manager reports a failure without text.
			var message = outcome.Error ?? "the session manager gave no reason";
			builder.Diagnostic = failure switch
			{
				SessionWorkspaceFailure.InvalidInput => ToolErrors.InvalidInput(action == "create" ? "branch" : "path", message),
				SessionWorkspaceFailure.Denied => ToolErrors.Denied(target),
				SessionWorkspaceFailure.Missing => ToolErrors.Missing(target),
				SessionWorkspaceFailure.Unsupported => ToolErrors.Unsupported(message),
				_ => ToolErrors.IoFailure(target, message),
			};
			return builder.Build();
		}

		// A create that returned worktrees is worded as a workspace; otherwise as a single
		// worktree. A select without a move tells the model it is already there instead of
		// switching.
		builder.AddLine(
			action == "create"
				? outcome.Worktrees.Count > 0
					? $"Created the workspace {outcome.Workspace} on branch {outcome.Branch}, with the worktrees {string.Join(", ", outcome.Worktrees)}."
					: $"Created the worktree {outcome.Workspace} on branch {outcome.Branch}."
				: outcome.Moves
					? $"Switched to {outcome.Workspace}{(outcome.Branch is { } movedOnBranch ? $" on branch {movedOnBranch}" : string.Empty)}. " +
						Moving
					: $"This session already works in {outcome.Workspace}.");
		if (action == "create")
		{
			// Create grants folders but never moves the session, so the model is told to select
			// next.
			builder.AddLine("Use action select with this path to move this session there.");
		}

		// Only a move needs the new workspace folder picked up at the next turn boundary.
		builder.EndsTurn = action == "select" && outcome.Moves;
		return builder.Build();
	}

	/// <summary>
	/// Mirrors the failure mapping of ExecuteAsync, except that invalid input always names path,
	/// since repair takes no branch.
	/// </summary>
	private AgentToolResult Repaired(
		AgentToolExecutionContext context,
		string target,
		SessionRepairOutcome repair)
	{
		var builder = new ToolResultBuilder(implementation, context.AvailableTools, target);
		builder.Data["action"] = "repair";
		builder.Data["workspace"] = repair.Workspace;
		builder.Data["recreated"] = ToolSchemas.Values(repair.Recreated);
		builder.Data["repairedFolder"] = repair.RepairedFolder;
		// Data lists the full source paths of moved entries, while the text line below shows only
		// their file names.
		builder.Data["moved"] = ToolSchemas.Values(repair.Moved.Select(item => item.From).ToArray());
		builder.Data["conflicts"] = ToolSchemas.Values(repair.Conflicts.Select(conflict => conflict.Repository).ToArray());
		builder.Data["otherWorktrees"] = ToolSchemas.Values(repair.OtherWorktrees);
		if (repair.Failure is { } failure)
		{
			var message = repair.Error ?? "the session manager gave no reason";
			builder.Diagnostic = failure switch
			{
				SessionWorkspaceFailure.InvalidInput => ToolErrors.InvalidInput("path", message),
				SessionWorkspaceFailure.Denied => ToolErrors.Denied(target),
				SessionWorkspaceFailure.Missing => ToolErrors.Missing(target),
				SessionWorkspaceFailure.Unsupported => ToolErrors.Unsupported(message),
				_ => ToolErrors.IoFailure(target, message),
			};
			return builder.Build();
		}

		builder.AddLine($"Repaired the workspace {repair.Workspace}.");
		builder.AddLine(repair.Recreated.Count > 0
			? $"Re-created the worktrees {string.Join(", ", repair.Recreated)}."
			: "Every configured worktree was already there.");
		// The moved-entries line appears only when the manager reports a repaired folder.
		if (repair.RepairedFolder is { } entry)
		{
			builder.AddLine($"Moved {string.Join(", ", repair.Moved.Select(item => Path.GetFileName(item.From)))} into {entry}; nothing was deleted.");
		}
		// Each conflict line names the stash left in place, and lists unmerged paths when there
		// are any.
		foreach (var conflict in repair.Conflicts)
		{
			builder.AddLine(
				$"The saved changes of {conflict.Repository} did not re-apply cleanly, so stash {conflict.StashCommit} is still there" +
				(conflict.Paths.Count > 0 ? $" and these paths are unmerged: {string.Join(", ", conflict.Paths)}." : "."));
		}

		if (repair.OtherWorktrees.Count > 0)
		{
			builder.AddLine($"Left in place, because they are not configured repositories: {string.Join(", ", repair.OtherWorktrees)}.");
		}

		// Repair never moves the session, so selecting is a separate step.
		builder.AddLine("Use action select with this path to move this session there.");
		return builder.Build();
	}

	/// <summary>
	/// Builds a result with only the diagnostic, without the data fields that successful and failed
	/// manager calls carry.
	/// </summary>
	private AgentToolResult Refuse(
		AgentToolExecutionContext context,
		string target,
		ToolDiagnostic problem) =>
		new ToolResultBuilder(implementation, context.AvailableTools, target) { Diagnostic = problem }.Build();

	// A human must approve creating something. The prompt blocks until answered or cancelled.
	private async Task<bool> ApprovedAsync(
		Guid sessionId,
		string branch,
		string? repository,
		string? origin,
		CancellationToken cancellationToken)
	{
		// The session may be null; the prompt then has no title or project.
		var session = await sessions.GetSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
		var work = workspace
			? $"Create a workspace on the new branch {branch}, with a worktree of each of the project's repositories, starting from {origin ?? "each repository's base"}. " +
				"This session stays in its current folder. Select the workspace to move there."
			: $"Create the branch {branch} in {repository ?? "this session's working folder"}, starting from {origin ?? "its HEAD"}, " +
				"as a worktree inside this session's workspace. This session stays in its current folder. Select the worktree to move there.";
		// Blocking makes this await hold the tool call until the user answers or cancellation
		// fires.
		var confirmation = await prompts.ConfirmAsync(
			new ConfirmPrompt($"Create a {Noun}?", work)
			{
				Blocking = true,
				SessionId = sessionId,
				SessionTitle = session?.Title,
				ProjectId = session?.ProjectId,
				ConfirmLabel = "Create",
				DenyLabel = "Don't create",
			},
			cancellationToken).ConfigureAwait(false);
		// Only an answered prompt with Confirmed set counts as approval; a denial or any other
		// status returns false.
		return confirmation is { Status: PromptStatus.Answered, Confirmed: true };
	}

	/// <summary>
	/// Turns the denial into a message that says nothing was created. The recovery clause fills {0}
	/// with the workspace tool name, even when the worktree tool refused.
	/// </summary>
	private ToolDiagnostic NotApproved(string target) =>
		ToolErrors.Denied(target) with
		{
			Message = ToolText.Literal($"The user did not approve creating a {Noun}; nothing was created."),
			Recovery = new ToolText(
			[
				new ToolClause(
					$"Continue in this session's workspace, or move into an existing one with {{0}} select.",
					[WorktreeToolDefinitions.Workspace]),
			]),
		};
}
