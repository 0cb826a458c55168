using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Taldenix.Tests.Remote;

/// <summary>
/// The remote plugin and its integrations are not the test host's own assemblies (as they are not the desktop's):
/// the tests that use their classes directly find them in their package, plugins/taldenix.remote-1.0.0.0.
/// </summary>
internal static class RemotePackageFolder
{
    [ModuleInitializer]
    internal static void Resolve() => AssemblyLoadContext.Default.Resolving += (context, name) =>
        name.Name?.StartsWith("Taldenix.Agent.Plugins.Remote", StringComparison.Ordinal) == true
            ? context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "plugins", "taldenix.remote-1.0.0.0", name.Name + ".dll"))
            : null;
}
