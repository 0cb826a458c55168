/*
 * Turns an exception into a discovery problem with the given source and code, and logs a warning
 * under a fixed discovery source context.
 */
using Taldenix.Agent.Host.Core.Plugins;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

internal static class PluginPackageProblems
{
    internal static PluginDiscoveryProblem FromException(string source, string code, Exception error)
    {
        // The message is the exception type's short name plus its message, for example
        // "JsonException: …". The stack trace is not kept.
        var problem = new PluginDiscoveryProblem(source, code, $"{error.GetType().Name}: {error.Message}");
        Log.ForContext("SourceContext", "Taldenix.Agent.Host.Plugins.Discovery")
            .Warning(
                "Plugin package {PluginSource} was refused during discovery ({ProblemCode}): {ProblemMessage}",
                problem.SourceLocation,
                problem.Code,
                problem.Message);
        return problem;
    }
}
