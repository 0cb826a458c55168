/*
 * Validates a request to run a process under a sandbox and records everything needed to launch it
 * in an immutable plan: the working directory, the resolved executable, the arguments, a policy
 * whose root lists are passed through ToolPaths.Real and deduplicated, the effective PATH and the
 * environment overrides. Capture is the only way the code builds a plan. EnvironmentChanges later
 * turns that plan into the variables for the child process. Writable and data-store roots are kept
 * only for the DangerFullAccess and WorkspaceWrite levels. A temporary directory is created on
 * disk and added to the managed writable roots.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Capture passes the policy's writable roots as GrantedRoots and the wider managed set, including
/// any temporary directory, as WritableRoots, so the two names differ from the policy's own.
/// </summary>
internal sealed record SandboxLaunchPlan(
    string WorkingDirectory,
    string Executable,
    IReadOnlyList<string> Arguments,
    ExecutionPolicy Policy,
    IReadOnlyList<string> GrantedRoots,
    IReadOnlyList<string> WritableRoots,
    IReadOnlyList<string>? ReadableRoots,
    string? TemporaryDirectory,
    string EffectivePath,
    IReadOnlyList<KeyValuePair<string, string>> Environment)
{
    /// <summary>
    /// Capture empties this list unless the level is WorkspaceWrite.
    /// </summary>
    public IReadOnlyList<string> WriteDeniedRoots => Policy.WriteDeniedRoots;
    public string? DataStoreRoot { get; init; }
    public IReadOnlyList<string> DataStores { get; init; } = Array.Empty<string>();

    internal static SandboxLaunchPlan Capture(SandboxProcessRequest request, string? temporaryDirectory, ProcessPathResult? pathResult, IExecutableResolver executables,
        DataStoreDenial? denial = null, string? pathPrefix = null)
    {
        // A relative temporary directory is rejected before anything is created on disk.
        if (temporaryDirectory != null && !Path.IsPathFullyQualified(temporaryDirectory))
        {
            throw new ArgumentException("The temporary directory must be absolute.", nameof(temporaryDirectory));
        }

        var directory = ToolPaths.Real(request.WorkingDirectory);
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("The working directory does not exist.");
        }

        var arguments = request.Arguments.ToArray();
        if (request.Executable.Contains('\0') || arguments.Any(argument => argument == null || argument.Contains('\0')))
        {
            throw new ArgumentException("Executable and arguments cannot contain null characters or null arguments.", nameof(request));
        }

        var overrides = (request.Environment?.ToArray()) ?? Array.Empty<KeyValuePair<string, string>>();
        // A null value passes, because `?.Contains` yields null rather than true.
        if (overrides.Any(pair => string.IsNullOrEmpty(pair.Key) || pair.Key.Contains('=') || pair.Key.Contains('\0') || pair.Value?.Contains('\0') == true))
        {
            throw new ArgumentException("Environment overrides contain an invalid name or value.", nameof(request));
        }

        var names = executables.EnvironmentComparer;
        // The last PATH override wins, compared with the resolver's comparer. With a
        // case-insensitive comparer, [PATH=/a, Path=/b] gives /b. Otherwise pathResult.Path is
        // used, or the host's own PATH.
        var basePath = overrides.Any(pair => names.Equals(pair.Key, "PATH"))
            ? overrides.Last(pair => names.Equals(pair.Key, "PATH")).Value
            : pathResult is null ? System.Environment.GetEnvironmentVariable("PATH") : pathResult.Path;
        if (!string.IsNullOrEmpty(pathPrefix))
        {
            // A prefix of /tools and a base of /usr/bin give "/tools:/usr/bin" on Unix. An empty
            // base gives just "/tools".
            basePath = string.IsNullOrEmpty(basePath) ? pathPrefix : pathPrefix + Path.PathSeparator + basePath;
        }
        // Resolution uses the same prefixed PATH that the plan stores as EffectivePath.
        var executable = executables.Resolve(request.Executable, directory, basePath);

        var policy = request.Policy;
        // Rejects integers cast to the enum that match no named level.
        if (!Enum.IsDefined(policy.SandboxLevel))
        {
            throw new ArgumentException("Unknown sandbox level.", nameof(request));
        }
        var managed = policy.SandboxLevel is CommandSandboxLevel.DangerFullAccess or CommandSandboxLevel.WorkspaceWrite;
        var writable = managed
            ? policy.WritableRoots.Select(ToolPaths.Real).Distinct(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        var managedWritable = managed
            ? writable.Concat(policy.ManagedWritableRoots.Select(ToolPaths.Real)).Distinct(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        // Null for ReadOnly or when the policy gives no list, never an empty array in those cases.
        var readable = policy.SandboxLevel == CommandSandboxLevel.ReadOnly || policy.ReadableRoots is null
            ? null
            : policy.ReadableRoots.Select(ToolPaths.Real).Distinct(StringComparer.Ordinal).ToArray();
        // The stored policy carries the processed lists. ManagedWritableRoots is processed at
        // every level, while WritableRoots is emptied unless managed.
        policy = policy with
        {
            WritableRoots = !managed ? Array.Empty<string>() : Array.AsReadOnly(writable),
            WriteDeniedRoots = policy.SandboxLevel != CommandSandboxLevel.WorkspaceWrite
                ? Array.Empty<string>()
                : Array.AsReadOnly(policy.WriteDeniedRoots.Select(ToolPaths.Real).Distinct(StringComparer.Ordinal).ToArray()),
            ManagedWritableRoots = Array.AsReadOnly(policy.ManagedWritableRoots.Select(ToolPaths.Real)
                .Distinct(StringComparer.Ordinal).ToArray()),
            ReadableRoots = readable is null ? null : Array.AsReadOnly(readable),
        };
        // The directory is created before ToolPaths.Real runs. It joins managedWritable only, not
        // the policy's ManagedWritableRoots.
        if (temporaryDirectory != null)
        {
            Directory.CreateDirectory(temporaryDirectory);
            temporaryDirectory = ToolPaths.Real(temporaryDirectory);
            managedWritable = [..managedWritable, temporaryDirectory];
        }

        // Without a denial or a managed level, DataStoreRoot stays null and DataStores stays
        // empty.
        if (!managed || denial is null)
        {
            return new SandboxLaunchPlan(directory, executable, arguments, policy, writable, managedWritable, readable,
                temporaryDirectory, basePath, overrides);
        }

        // Adds the store folder of each existing writable or readable root to the denial's stores,
        // then deduplicates and sorts them ordinally so the order is stable.
        var stores = denial.Stores.Concat(writable.Concat(readable ?? [])
            .Select(FeatureDataStore.StoreFolder).Where(Directory.Exists))
            .Select(ToolPaths.Real)
            .Distinct(StringComparer.Ordinal).OrderBy(path => path, StringComparer.Ordinal).ToArray();
        return new SandboxLaunchPlan(directory, executable, arguments, policy, writable, managedWritable, readable,
            temporaryDirectory, basePath, overrides)
        {
            DataStoreRoot = ToolPaths.Real(denial.Root),
            DataStores = Array.AsReadOnly(stores),
        };
    }

    internal IReadOnlyList<KeyValuePair<string, string>> EnvironmentChanges(IReadOnlyList<string> temporaryVariables)
    {
        // PATH comes first, followed by the overrides in their original order.
        var changes = new List<KeyValuePair<string, string>> { new("PATH", EffectivePath) };
        changes.AddRange(Environment);
        // Falls back to the first managed writable root of the policy. Every name in
        // temporaryVariables gets the same path, and none is added when neither path exists.
        var temporary = TemporaryDirectory
            ?? (Policy.ManagedWritableRoots.Count > 0 ? Policy.ManagedWritableRoots[0] : null);
        if (temporary != null)
        {
            foreach (var variable in temporaryVariables)
            {
                changes.Add(new(variable, temporary));
            }
        }
        return changes;
    }
}
