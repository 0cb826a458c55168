/*
 * Turns a named build action from the workspace configuration into a runnable build recipe, after
 * checking parameter values, working directories and build profiles. Action looks the action up by
 * name, ignoring case, then validates parameters before building any step. Each command becomes
 * one step: either a shell command, or a typed dotnet restore or build run through the launcher of
 * its build profile. A failure returns a choice whose only set part is the diagnostic. Success
 * returns the recipe and a run request, with a null diagnostic.
 */
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taldenix.Agent.Plugins.BuildTool;

internal static class BuildRecipes
{
    /// <summary>
    /// Bounds each parameter pattern match to one second, and a timeout counts as a mismatch, so a
    /// costly pattern cannot stall validation.
    /// </summary>
    private static readonly TimeSpan PatternTimeout = TimeSpan.FromSeconds(1);

    public static BuildAdmission.Choice Action(
        WorkspaceConfiguration configuration,
        string name,
        IReadOnlyDictionary<string, string> values,
        ICommandShell shell)
    {
        var action = configuration.Configuration.BuildActions.FirstOrDefault(
            candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
        if (action is null)
        {
            // A name found among OtherSystemActions gets an invalid-input error naming the current
            // system, instead of the plain missing-action error.
            return configuration.Configuration.OtherSystemActions.Any(
                other => string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase))
                ? new(null, null, ToolErrors.InvalidInput(
                    "actionName", $"Build action {name} has no command for {configuration.Configuration.SystemName}."))
                : new(null, null, ToolErrors.Missing("Build action " + name));
        }

        // All parameters are checked before any step is built, so the values[parameter.Name]
        // lookup further down cannot miss a key.
        var problem = ParameterProblem(action, values);
        if (problem is not null)
        {
            return new(null, null, problem);
        }

        var steps = new List<BuildRunStep>();
        foreach (var command in action.Commands)
        {
            // A null WorkingDirectory means the workspace root, and GetFullPath folds "..", so a
            // value such as "../x" lands outside the workspace and is rejected just below.
            var directory = Path.GetFullPath(Path.Combine(configuration.Workspace, command.WorkingDirectory ?? "."));
            if (!PathContainment.IsWithin(directory, configuration.Workspace))
            {
                return new(null, null, ToolErrors.InvalidInput("workingDirectory", "must stay inside the workspace"));
            }

            // Commands with text run through the shell as written; otherwise their Dotnet settings
            // are read.
            if (command.Command is { } text)
            {
                steps.Add(new BuildRunStep(RecipeSteps.Command(shell, text), directory, command.PackageFeedCredential));
                continue;
            }

            var dotnet = command.Dotnet;
            // A null dotnet.Profile falls back to the default build profile; with no profile at
            // all, the launcher passed on is null.
            var (profile, profileProblem) = Profile(configuration.Configuration, dotnet.Profile, "dotnet.profile");
            if (profileProblem is not null)
            {
                return new(null, null, profileProblem);
            }

            // The target is resolved against the command's working directory, not the workspace
            // root.
            var target = Path.GetFullPath(Path.Combine(directory, dotnet.Target));
            // Only the exact, case-sensitive operation "restore" restores; any other value builds.
            var arguments = dotnet.Operation == "restore"
                ? RecipeSteps.Restore(target)
                : RecipeSteps.Build(target, dotnet.Configuration, dotnet.Framework, dotnet.Restore);
            steps.Add(new BuildRunStep(
                RecipeSteps.Typed(profile?.Launcher, configuration.Workspace, arguments),
                directory,
                command.PackageFeedCredential));
        }

        // Only declared parameters are kept, so extra keys in values are dropped from the recipe.
        var actionValues = action.Parameters.ToDictionary(
            parameter => parameter.Name, parameter => values[parameter.Name], StringComparer.Ordinal);
        return new(
            new BuildRunRecipe(action.Name, action.Purpose, steps, action.HostBundlePath, actionValues, null)
            {
                PluginPackagePath = action.PluginPackagePath,
            },
            new RunRequest(action.Name, null, null, false),
            null);
    }

    /// <summary>
    /// Returns the first problem in the order parameters are declared, or null when every value is
    /// present and matches.
    /// </summary>
    private static ToolDiagnostic? ParameterProblem(
        BuildAction action,
        IReadOnlyDictionary<string, string> values)
    {
        foreach (var parameter in action.Parameters)
        {
            var field = "request.actionValues." + parameter.Name;
            if (!values.TryGetValue(parameter.Name, out var value))
            {
                return ToolErrors.InvalidInput(field, "is required and must match " + parameter.Pattern);
            }

            var matched = true;
            try
            {
                // IsMatch succeeds on a match anywhere in the value unless the pattern is
                // anchored, so "[a-z]+" accepts "A1b".
                matched = Regex.IsMatch(value, parameter.Pattern, RegexOptions.None, PatternTimeout);
            }
            catch (RegexMatchTimeoutException)
            {
                matched = false;
            }

            if (!matched)
            {
                return ToolErrors.InvalidInput(field, "must match " + parameter.Pattern);
            }
        }

        return null;
    }

    public static (BuildProfile?, ToolDiagnostic?) Profile(
        ProjectConfiguration configuration, string? requested, string field)
    {
        // An explicitly requested name wins over the default even when a default is set.
        var name = requested is null ? configuration.DefaultBuildProfile : requested;
        if (name is null)
        {
            // No requested and no default profile yields neither a profile nor an error.
            return (null, null);
        }

        var profile = configuration.BuildProfiles.FirstOrDefault(
            candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
        return profile is not null
            ? (profile, null)
            : (null, ToolErrors.InvalidInput(field, $"names no build profile of .agent-ds/project.json: {name}"));
    }
}
