/*
 * Decides whether the host runtime supplies an assembly, looked up by simple name in the
 * TRUSTED_PLATFORM_ASSEMBLIES list, which is read once when the type initializes. Names on the
 * module list, or starting with Taldenix.Inference. or Taldenix.LocalServices.Platform., are
 * treated as not supplied even when the table has them.
 */
using System.Diagnostics.CodeAnalysis;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

internal static class HostSuppliedAssemblies
{
    internal static bool Supplies(string assemblyName) =>
        DefaultAssemblyPaths.ContainsKey(assemblyName) && !IsModuleAssembly(assemblyName);

    internal static bool TryGetPath(string assemblyName,
        [NotNullWhen(true)] out string? path)
    {
        // Module-owned SDK/contract components are host directory payloads. They
        // never enter this process-wide default-load host/framework table.
        if (!IsModuleAssembly(assemblyName) &&
            DefaultAssemblyPaths.TryGetValue(assemblyName, out path))
            return true;
        path = null; return false;
    }

    /// <summary>
    /// All three tests ignore case, so "taldenix.inference.cpu" is excluded just as the canonical
    /// spelling is.
    /// </summary>
    private static bool IsModuleAssembly(string name) => ModuleAssemblies.Contains(name) ||
        name.StartsWith("Taldenix.Inference.", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Taldenix.LocalServices.Platform.", StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, string> DefaultPaths()
    {
        string platformAssemblies =
            AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string
            ?? string.Empty;
        Dictionary<string, string> table = new(StringComparer.OrdinalIgnoreCase);
        // A missing list yields an empty table; keys drop the extension, so
        // ".../System.Runtime.dll" is stored as "System.Runtime", and TryAdd keeps the first path
        // for a repeated name.
        foreach (string path in platformAssemblies.Split(
                     Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            table.TryAdd(System.IO.Path.GetFileNameWithoutExtension(path), path);
        return table;
    }

    private static readonly Dictionary<string, string> DefaultAssemblyPaths = DefaultPaths();

    private static readonly HashSet<string> ModuleAssemblies = new(
        new[]
        {
            "Taldenix.Agent.Host.Inference.Contracts",
            "Taldenix.Agent.Host.SessionStore.Format",
            "Taldenix.LocalServices",
            "Taldenix.LocalServices.Contracts",
        },
        StringComparer.OrdinalIgnoreCase);
}
