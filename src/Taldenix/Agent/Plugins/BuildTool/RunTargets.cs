namespace Taldenix.Agent.Plugins.BuildTool;

internal static class RunTargets
{
    // A recipe's explicit action wins; otherwise the target is the argument
    // that follows the first `dotnet restore|build|test` in its steps, and a
    // recipe without one targets its whole purpose.
    public static string Of(BuildRunRecipe recipe)
    {
        // An empty-string action still wins, since only null falls through.
        if (recipe.Action is { } action)
            return action;
        foreach (var step in recipe.Steps)
            for (var index = 0; index + 2 < step.Argv.Count; index++)
                if (step.Argv[index] == "dotnet"
                    && Operations.Contains(step.Argv[index + 1], StringComparer.Ordinal))
                    return step.Argv[index + 2];
        return recipe.Purpose;
    }

    private static readonly string[] Operations = ["restore", "build", "test"];
}
