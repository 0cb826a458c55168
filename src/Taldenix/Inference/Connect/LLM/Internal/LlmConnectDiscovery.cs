/*
 * Loads every Taldenix.Inference.Connect.*.dll beside the assembly that defines
 * LlmConnectProviderAttribute and lets each one register services. Files are loaded in ordinal
 * name order into that assembly's load context. RegisterServices is called on each file's
 * assembly-level provider attribute, and files without the attribute are loaded but skipped.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class LlmConnectDiscovery
{
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification = "Provider packages and source-mode targets root their assemblies and registration dependencies for discovery.")]
    internal static void RegisterServices(IServiceCollection services)
    {
        var entryAssembly = typeof(LlmConnectProviderAttribute).Assembly;
        // An empty Location means the assembly was not loaded from a file, so there is no
        // directory to scan.
        if (string.IsNullOrEmpty(entryAssembly.Location))
            throw new InvalidOperationException(
                "Connect discovery requires its libraries to be deployed as assembly files.");
        var loadContext = AssemblyLoadContext.GetLoadContext(entryAssembly);
        // Ordinal ordering keeps the registration order the same on every machine.
        foreach (var path in Directory.EnumerateFiles(Path.GetDirectoryName(entryAssembly.Location)!, "Taldenix.Inference.Connect.*.dll").Order(StringComparer.Ordinal))
            loadContext.LoadFromAssemblyPath(path)
                       .GetCustomAttribute<LlmConnectProviderAttribute>()?
                       .RegisterServices(services);
    }
}
