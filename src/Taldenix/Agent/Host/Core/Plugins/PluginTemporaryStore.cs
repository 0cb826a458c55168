/*
 * Places each plugin's temporary folders under a shared absolute root, and holds one conversation
 * run's files, policy and processes for plugin tools. The path helpers only compute and validate
 * names. Ensure creates the folders, then compares resolved real paths so that a store resolving
 * elsewhere is refused. PluginToolRun copies its inputs into read-only collections, lets attached
 * reads widen its policy during the run, builds per-invocation contexts from the current policy,
 * and on disposal marks itself closed before disposing its processes.
 */
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

internal static class PluginTemporaryStore
{
    internal static string PathFor(string temporaryRoot, string pluginId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(temporaryRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        // A relative root would depend on the current directory, so it is refused, as is any
        // plugin ID that fails the syntax check.
        if (!Path.IsPathFullyQualified(temporaryRoot) || !PluginIdSyntax.IsValid(pluginId)) throw new ArgumentException("A shared temporary store needs an absolute root and valid plugin ID.");
        return Path.Combine(temporaryRoot, Namespace(pluginId));
    }
    /// <summary>
    /// Only the immediate parent folder's name is compared: root/plug/cache matches plugin plug for
    /// any root. Nothing is created or resolved here.
    /// </summary>
    internal static bool IsPluginPath(string path, string pluginId) => string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), Namespace(pluginId), StringComparison.Ordinal);
    internal static string PathFor(string temporaryRoot, string pluginId, string name)
    {
        if (!DataStoreNameSyntax.IsValid(name)) throw new ArgumentException("A temporary store name must be one safe path segment.", nameof(name));
        return Path.Combine(PathFor(temporaryRoot, pluginId), name);
    }
    internal static string Ensure(string temporaryRoot, string pluginId, string? name = null)
    {
        var pluginPath = PathFor(temporaryRoot, pluginId);
        // The name is validated before anything is created and the combined path is discarded, so
        // a bad name leaves the disk untouched.
        if (name is not null) PathFor(temporaryRoot, pluginId, name);
        Directory.CreateDirectory(temporaryRoot); Directory.CreateDirectory(pluginPath);
        var root = PathRules.Current.ResolveEntry(Path.Combine(ToolPaths.Real(temporaryRoot), Namespace(pluginId)));
        // The plugin folder's real path must equal the real root joined with the plugin's folder
        // name, so a plugin folder that resolves somewhere else is refused.
        if (!string.Equals(ToolPaths.Real(pluginPath), root, StringComparison.Ordinal)) throw new UnauthorizedAccessException("A temporary store cannot redirect outside its assigned folder.");
        if (name is null) return root;
        var exact = Path.Combine(pluginPath, name);
        Directory.CreateDirectory(exact);
        // The named folder gets the same check relative to the already verified plugin root, and
        // its real path is what callers receive.
        var target = PathRules.Current.ResolveEntry(Path.Combine(root, name));
        var real = ToolPaths.Real(exact);
        if (!string.Equals(real, target, StringComparison.Ordinal)) throw new UnauthorizedAccessException("A temporary store cannot redirect outside its assigned folder.");
        return real;
    }
    /// <summary>
    /// One reserved plugin ID maps to a shorter folder name; every other ID is used as its own
    /// folder name.
    /// </summary>
    private static string Namespace(string pluginId) => pluginId == "taldenix.mcp" ? "mcp" : pluginId;
}
/// <summary>What an invocation can read and act as while it is current.</summary>
public sealed class PluginToolRun : IAsyncDisposable
{
    private readonly Guid? originatingSessionId;
    private readonly IFileScope files;
    private readonly Agent.AgentRunProcesses processes;
    private int closed;
    private ExecutionPolicy policy;
    internal PluginToolRun(PluginToolRunSnapshot snapshot, ConversationOwner owner, Guid projectId, Guid? originatingSessionId, Guid runId, IFileScope files, FileScopeSnapshot fileSnapshot, ExecutionPolicy policy, IReadOnlyList<Permissions.DenyRule> rules, Agent.AgentRunProcesses processes)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Writable roots, deny rules and file roots are copied into read-only arrays, so later
        // changes to the caller's collections do not reach the run.
        this.originatingSessionId = originatingSessionId; this.files = files; this.processes = processes; Snapshot = snapshot; Owner = owner; ProjectId = projectId; RunId = runId; this.policy = policy with { WritableRoots = Array.AsReadOnly(policy.WritableRoots.ToArray()) }; Rules = Array.AsReadOnly(rules.ToArray()); Files = fileSnapshot with { Roots = Array.AsReadOnly(fileSnapshot.Roots.ToArray()) };
        var rootPaths = Array.AsReadOnly(fileSnapshot.Roots.Select(root => root.Path).ToArray());
        // A missing working directory fails construction. All roots are listed as roots, and the
        // read-only ones are also listed as read directories.
        ToolContext = new Agent.AgentToolContext(fileSnapshot.WorkingDirectory ?? throw new ArgumentException("A conversation run requires a working directory.", nameof(fileSnapshot)), rootPaths, PermissionMode.Default, null, null, null, null) { ReadDirectories = Array.AsReadOnly(fileSnapshot.Roots.Where(root => root.ReadOnly).Select(root => root.Path).ToArray()) };
    }
    internal PluginToolRunSnapshot Snapshot { get; }
    internal ConversationOwner Owner { get; }
    internal Guid ProjectId { get; }
    internal Guid RunId { get; }
    internal PermissionMode Mode => Policy.Mode;
    internal ExecutionPolicy Policy => Volatile.Read(ref policy);
    internal IReadOnlyList<Permissions.DenyRule> Rules { get; }
    internal FileScopeSnapshot Files { get; }
    internal Agent.AgentToolContext ToolContext { get; }
    internal bool IsClosed => Volatile.Read(ref closed) != 0;
    internal void AddAttachedReads(IReadOnlyList<string> attachedReads)
    {
        ArgumentNullException.ThrowIfNull(attachedReads);
        // An empty list skips both the policy rebuild and the process update.
        if (attachedReads.Count == 0) return;
        Volatile.Write(ref policy, Session.ExecutionPolicyDerivation.WithAttachedReads(Policy, attachedReads));
        processes.AddAttachedReads(attachedReads);
    }
    internal InvocationOperationPolicy OperationPolicy(string dataStore) => new(Rules, Policy, ToolContext.WorkingDirectory, dataStore);
    internal AgentToolExecutionContext Context(string invocationId, IToolProgressReporter progress, IToolOperationPolicy operationPolicy, IReadOnlyList<AvailableAgentTool> availableTools)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(invocationId); ArgumentNullException.ThrowIfNull(progress); ArgumentNullException.ThrowIfNull(operationPolicy); ArgumentNullException.ThrowIfNull(availableTools);
        return new AgentToolExecutionContext(Owner, RunId, invocationId, ProjectId, originatingSessionId, files, Policy, processes, progress) { AvailableTools = availableTools, OperationPolicy = operationPolicy };
    }
    /// <summary>
    /// The closed flag is set before the processes are disposed, so IsClosed is already true while
    /// that disposal runs.
    /// </summary>
    public ValueTask DisposeAsync() { Interlocked.Exchange(ref closed, 1); return processes.DisposeAsync(); }
}
