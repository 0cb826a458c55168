using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The single meaning of an execution policy for a host scope, shared by every place that
/// starts a process for it.
/// </summary>
public static partial class ExecutionPolicyDerivation
{
  /// <summary>
  /// The process policy a scope runs at, resolved from the scope's folders and its extra
  /// grants; a worker scope keeps its captured policy. The plugin's data store is added
  /// by <see cref="WithManagedStore"/>, for each process as it is created.
  /// </summary>
  public static ExecutionPolicy ForScope(HostScopeKind kind, ExecutionPolicy? captured, FileScopeSnapshot snapshot,
    IReadOnlyList<string> readableExtras,
    IReadOnlyList<string> writableExtras, IReadOnlyList<string> writableInAnyMode, IReadOnlyList<string> attachedReads)
  {
    // Only the inputs the scope path always reads are checked here; captured is checked on the
    // worker path alone, and writable lists are passed straight to the resolver.
    ArgumentNullException.ThrowIfNull(snapshot);
    ArgumentNullException.ThrowIfNull(readableExtras);
    ArgumentNullException.ThrowIfNull(writableExtras);
    ArgumentNullException.ThrowIfNull(attachedReads);
    var roots = snapshot.Roots;
    if (kind == HostScopeKind.Worker)
    {
      var policy = captured ?? throw new ArgumentNullException(nameof(captured),
        "A worker scope keeps its captured policy.");
      // A worker keeps its captured policy, so its writable folders stay exactly the ones it
      // was started with. A captured policy without readable roots gets those of the scope,
      // so a path check has a root to find; one that bears roots, or that bypasses
      // permissions, stands.
      if (policy.Mode != PermissionMode.BypassPermissions && policy.ReadableRoots == null)
      {
        // Writable lists are passed as null, so filling in readable roots never widens what the
        // worker may write.
        var roomy = ExecutionPolicyResolver.Resolve(policy.Mode, roots, readableExtras, null, null);
        policy = policy with { ReadableRoots = roomy.ReadableRoots };
      }

      return WithAttachedReads(policy, attachedReads);
    }

    // Attached reads are folded in last, on both paths, so they reach a worker's captured policy
    // as well as a resolved one.
    return WithAttachedReads(ExecutionPolicyResolver.Resolve(snapshot.Mode, roots,
      readableExtras, writableExtras, writableInAnyMode), attachedReads);
  }


  /// <summary>
  /// Grants one plugin's temporary store as a root it may write. Belonging to the plugin is
  /// the whole basis for the grant, so a forged or malformed root, or a core-mode scope, fails
  /// loudly rather than being granted anyway.
  /// </summary>
  public static ExecutionPolicy WithManagedStore(
    ExecutionPolicy policy, HostScopeKind kind, string pluginId, string sharedTemporaryStorePath)
  {
    ArgumentNullException.ThrowIfNull(policy);
    // No store named means nothing to grant; the policy comes back unchanged rather than failing.
    if (sharedTemporaryStorePath is null)
    {
      return policy;
    }

    // Each test stands alone: a core-mode scope, a blank plugin id, a store folder whose own name
    // breaks the data-store syntax, or a path outside that plugin's stores all refuse the grant.
    if (kind == HostScopeKind.Project || string.IsNullOrWhiteSpace(pluginId)
      || !DataStoreNameSyntax.IsValid(Path.GetFileName(sharedTemporaryStorePath))
      || !PluginTemporaryStore.IsPluginPath(sharedTemporaryStorePath, pluginId))
    {
      throw new ArgumentException("Invalid shared temporary store grant.",
        nameof(sharedTemporaryStorePath));
    }

    // The store replaces any managed roots already on the policy, so a policy never carries more
    // than one managed store.
    return policy with
    {
      ManagedWritableRoots =
        [ToolPaths.Real(sharedTemporaryStorePath)]
    };
  }

  /// <summary>
  /// The policy one process launch actually gets: the scope's grants, widened with the owning
  /// plugin's own access and its own managed store. Null when the executing code names more
  /// than one managed store, names one without an owning plugin, or names one that is not that
  /// plugin's own — the caller then refuses the launch rather than granting more.
  /// </summary>
  public static ExecutionPolicy? ForRunningProcess(
    ExecutionPolicy scopePolicy,
    HostScopeKind kind,
    string? ownerPluginId,
    ExecutionPolicy executing,
    bool buildStepsRunAtFullAccess,
    string? hostInstallDrivers = null)
  {
    ArgumentNullException.ThrowIfNull(executing);
    if (ownerPluginId is not null)
    {
      // Plugin access is applied before the managed-store check, so the store is granted on top of
      // the plugin's widened policy, not the bare scope.
      scopePolicy = PluginProcessAccessFactory.ForPlugin(scopePolicy, ownerPluginId,
        buildStepsRunAtFullAccess,
        PluginProcessAccessFactory.HasHostInstallDrivers(executing, hostInstallDrivers)
          ? hostInstallDrivers : null);
    }

    // Nothing managed was asked for, so the widened scope policy is the whole answer.
    if (executing.ManagedWritableRoots.Count == 0)
    {
      return scopePolicy;
    }

    // A managed store is per plugin; more than one, or one with no owning plugin, is refused
    // rather than widened.
    if (executing.ManagedWritableRoots.Count != 1 || string.IsNullOrWhiteSpace(ownerPluginId))
    {
      return null;
    }

    // Validation failures from WithManagedStore come as ArgumentException; turning them into null
    // lets every caller treat a bad store as a refused launch.
    try
    {
      return WithManagedStore(scopePolicy, kind, ownerPluginId, executing.ManagedWritableRoots[0]);
    }
    catch (ArgumentException)
    {
      // A store the launching plugin does not own, or that names the wrong scope; refuse it
      // rather than granting more than the caller had.
      return null;
    }
  }

  /// <summary>
  /// Whether a process the launching code wants is one this scope grants — the same
  /// refuse-or-unwind decision at every launch site.
  /// </summary>
  public static bool Covers(ExecutionPolicy scopePolicy, HostScopeKind kind, string? ownerPluginId,
    ExecutionPolicy executing, bool buildStepsRunAtFullAccess, string? hostInstallDrivers = null)
  {
    var granted = ForRunningProcess(
      scopePolicy, kind, ownerPluginId, executing, buildStepsRunAtFullAccess, hostInstallDrivers);
    // A null grant already means refusal; otherwise the launch must also fit inside what was
    // granted.
    return granted is not null && ExecutionPolicyResolver.Covers(granted, executing);
  }

  /// <summary>
  /// Attached files become readable where reads are restricted; a policy without readable roots
  /// already reads everywhere and stays as it is.
  /// </summary>
  internal static ExecutionPolicy WithAttachedReads(ExecutionPolicy policy, IReadOnlyList<string>? attachedReads)
    => attachedReads is not { Count: > 0 } || policy.ReadableRoots is null
      ? policy
      : policy with { ReadableRoots = [.. policy.ReadableRoots.Concat(attachedReads).Distinct(StringComparer.Ordinal)] };
}
