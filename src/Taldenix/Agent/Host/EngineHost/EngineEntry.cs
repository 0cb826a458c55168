using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Taldenix.Agent.Host.EngineHost;

/// <summary>
/// Looks up and loads the entry point a caller names: a public static method on that type, taking
/// Stream, Stream, and CancellationToken, returning Task&lt;int&gt;.
/// </summary>
internal static class EngineEntry
{
    /// <summary>
    /// Matched in this order: input, protocol output, shutdown token, as Program passes them.
    /// </summary>
    private static readonly Type[] Parameters =
        [typeof(Stream), typeof(Stream), typeof(CancellationToken)];

    public const string MethodName = "RunAsync";

    /// <summary>
    /// Loads the entry assembly into the default context, resolving its managed and native
    /// dependencies through the assembly's own dependency information, and returns its entry method.
    /// </summary>
    public static MethodInfo Find(string assemblyPath, string typeName)
    {
        if (!File.Exists(assemblyPath))
        {
            throw new EngineEntryException($"The entry assembly {assemblyPath} does not exist.");
        }

        // Dependencies the default context cannot find are resolved relative to the entry assembly.
        var resolver = new AssemblyDependencyResolver(assemblyPath);
        // Resolving fires only after the default context's own probing fails; returning null lets
        // that load fail. Handlers stay attached for the life of the process, and each call adds
        // another pair.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            var path = resolver.ResolveAssemblyToPath(name);

            return path is null ? null : context.LoadFromAssemblyPath(path);
        };
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
        {
            var path = resolver.ResolveUnmanagedDllToPath(name);

            // Zero tells the runtime this handler did not load the library.
            return path is null ? 0 : NativeLibrary.Load(path);
        };

        Assembly assembly;

        // Only image and load failures become EngineEntryException; other exceptions leave Find as
        // they are.
        try
        {
            assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(assemblyPath);
        }
        catch (Exception exception) when (exception is BadImageFormatException or FileLoadException)
        {
            throw new EngineEntryException(
                $"The entry assembly {assemblyPath} could not be loaded: {exception.Message}");
        }

        // The name must be the full type name including its namespace; with throwOnError false a
        // missing type yields null.
        if (assembly.GetType(typeName, false) is not { } type)
        {
            throw new EngineEntryException(
                $"The entry type {typeName} does not exist in {assemblyPath}.");
        }

        var method = type.GetMethod(MethodName, BindingFlags.Public | BindingFlags.Static, Parameters);

        // Exactly Task<int>, since Program casts the result to that type; ValueTask<int> is
        // rejected.
        if (method is null || method.ReturnType != typeof(Task<int>))
        {
            throw new EngineEntryException(
                $"The entry type {typeName} must declare public static Task<int> {MethodName}(Stream, Stream, CancellationToken).");
        }

        return method;
    }
}

/// <summary>
/// Thrown when the named entry assembly, type or method cannot be found or loaded.
/// </summary>
internal sealed class EngineEntryException(string message) : Exception(message);

/// <summary>
/// The host's own exit statuses.
/// </summary>
internal static class EngineHostExit
{
    /// <summary>Usage error: the host was invoked with other than its three arguments.</summary>
    public const int Usage = 2;
    /// <summary>The entry could not be loaded or isn't there (EngineEntryException).</summary>
    public const int EntryInvalid = 3;
    /// <summary>The entry threw.</summary>
    public const int EntryFailed = 4;
};
