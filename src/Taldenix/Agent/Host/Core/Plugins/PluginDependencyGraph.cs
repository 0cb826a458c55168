/*
 * Builds an immutable dependency graph over exactly one selected candidate per plugin family and
 * answers activation questions about it. Create validates the selected manifests and their
 * dependency declarations. The constructor then merges role holders into the role-provider map,
 * records role-held problems, finds cycles, and derives a parent-first activation order. An edge
 * runs from a candidate to each selected family that one of its dependencies binds to through the
 * role-provider map. Resolve checks one candidate against the currently healthy activations, and
 * DependentsOf follows edges in reverse to find every family affected by a parent change.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>An immutable graph of one exact selected candidate per feature family.</summary>
public sealed class PluginDependencyGraph
{
  /// <summary>
  /// Keyed by each candidate's Key.PluginId with ordinal comparison, so family ids that differ only
  /// in case stay distinct.
  /// </summary>
  private readonly ImmutableDictionary<string, PluginDiscoveredCandidate> candidates;
  /// <summary>
  /// Maps a declared dependency or role id to the family id that provides it; BoundId resolves
  /// every dependency through this map.
  /// </summary>
  private readonly ImmutableDictionary<string, string> roleProviders;
  /// <summary>
  /// Holds at most one role-held problem per candidate id; Resolve returns it ahead of any cycle or
  /// dependency check.
  /// </summary>
  private readonly ImmutableDictionary<string, PluginDiscoveryProblem> roleProblems;

  private PluginDependencyGraph(
    ImmutableDictionary<string, PluginDiscoveredCandidate> candidates,
    ImmutableDictionary<string, string> roleProviders)
  {
    this.candidates = candidates;
    // Entries returned by PluginRoles.Holders for the selected manifests replace caller entries
    // with the same key, and its out list of candidate/holder pairs feeds roleProblems.
    this.roleProviders = roleProviders.SetItems(
      PluginRoles.Holders(
        from candidate in candidates.Values select candidate.Manifest, out var roleHolders));
    // The exception is built only to reuse its message text and is never thrown; the indexer
    // throws if a pair names a family that is not selected.
    this.roleProblems = roleHolders.ToImmutableDictionary(
      pair => pair.Candidate.Id,
      pair => new PluginDiscoveryProblem(
        candidates[pair.Candidate.Id].Key.SourceLocation,
        "plugin-role-held",
        new PluginRoleHeldException(
          pair.Candidate.Name, pair.Holder.Name, pair.Candidate.PluginRole).Message),
      StringComparer.Ordinal);
    // Cycles must be filled before the traversal below runs, because Visit skips any id that
    // belongs to a cycle.
    this.Cycles = FindCycles();

    var visited = new HashSet<string>(StringComparer.Ordinal);
    var order = ImmutableArray.CreateBuilder<CandidateKey>();

    void Visit(string id)
    {
      // Marking the id before recursing stops repeat visits, and cycle members are never added to
      // the order. Their dependents are still added, since Parents does not look at cycles.
      if (!visited.Add(id) || Cycles.ContainsKey(id))
      {
        return;
      }

      // Visiting every parent first guarantees each parent key precedes its dependent in the
      // order.
      foreach (var parent in Parents(id))
      {
        Visit(parent);
      }

      order.Add(candidates[id].Key);
    }

    // Sorting both the roots and Parents keeps the order deterministic. Example: with families a,
    // b, c where a depends on c, the order is c, a, b.
    foreach (var id in candidates.Keys.Order(StringComparer.Ordinal))
    {
      Visit(id);
    }

    this.ActivationOrder = order.ToImmutable();
  }

  /// <summary>Stable parent-before-dependent order, excluding the ids that belong to a cycle.</summary>
  public ImmutableArray<CandidateKey> ActivationOrder { get; }
  /// <summary>Each participating family id mapped to its sorted strongly connected component.</summary>
  public ImmutableDictionary<string, ImmutableArray<string>> Cycles { get; }

  /// <summary>Validates the exact selected set and its canonical version-range relation without network or filesystem access.</summary>
  public static PluginDependencyGraph Create(
    IEnumerable<PluginDiscoveredCandidate> selected,
    IReadOnlyDictionary<string, string> roleProviders)
  {
    ArgumentNullException.ThrowIfNull(selected);
    ArgumentNullException.ThrowIfNull(roleProviders);
    var builder = ImmutableDictionary.CreateBuilder<string, PluginDiscoveredCandidate>(StringComparer.Ordinal);
    foreach (var candidate in selected)
    {
      // The manifest must describe exactly the key's family and version, so later version checks
      // refer to the same generation.
      if (candidate.Manifest.Id != candidate.Key.PluginId ||
          candidate.Manifest.Version != candidate.Key.Version)
      {
        throw new ArgumentException("A dependency graph requires exact candidate manifests.", nameof(selected));
      }

      // TryAdd fails on a second candidate for a family that is already present, which enforces
      // one candidate per family.
      if (!builder.TryAdd(candidate.Key.PluginId, candidate))
      {
        throw new ArgumentException("A dependency graph requires one selected candidate per family.", nameof(selected));
      }

      // Enumerating a default ImmutableArray throws, so an uninitialised array is rejected here
      // with a clear message.
      if (candidate.Manifest.Dependencies.IsDefault)
      {
        throw new ArgumentException("Dependencies must be an initialized collection.", nameof(selected));
      }

      // DeclaredId values must be unique within one candidate; each declaration is validated
      // against its owning family id before the check.
      var declaredIds = new HashSet<string>(StringComparer.Ordinal);
      foreach (var dependency in candidate.Manifest.Dependencies)
      {
        dependency.Validate(candidate.Key.PluginId);
        if (!declaredIds.Add(dependency.DeclaredId))
        {
          throw new ArgumentException("Dependency family and role IDs must be unique.", nameof(selected));
        }
      }
    }

    return new PluginDependencyGraph(
      builder.ToImmutable(),
      roleProviders.ToImmutableDictionary(StringComparer.Ordinal));
  }

  /// <summary>
  /// Starts from the Holders map, assigns each advertised role to its manifest's id so that later
  /// manifests overwrite earlier ones, then lets planned core roles override everything.
  /// </summary>
  internal static ImmutableDictionary<string, string> RoleProviders(
    IEnumerable<PluginManifest> advertising,
    IEnumerable<CoreRoleCandidate> planned)
  {
    // Materialised once because the manifests are enumerated twice.
    var manifests = advertising.ToArray();
    var roles = PluginRoles.Holders(
      manifests, out var roleHolders).ToBuilder();
    foreach (var provider in manifests)
    {
      foreach (var role in provider.Roles)
      {
        roles[role.Id] = provider.Id;
      }
    }

    foreach (var core in planned)
    {
      roles[core.RoleId] = core.Candidate.PluginId;
    }

    return roles.ToImmutable();
  }

  /// <summary>
  /// Turns the publication's core service providers into planned core role candidates.
  /// </summary>
  internal static ImmutableDictionary<string, string> RoleProviders(
    PluginPublication publication,
    IEnumerable<PluginManifest> enabled) =>
    RoleProviders(
      enabled,
      from pair in publication.CoreServiceProviders
      select new CoreRoleCandidate(
        pair.Key, pair.Value.Candidate));


  /// <summary>Binds a dependency to its enabled provider id if and only if that provider advertises the role.</summary>
  public string? BoundId(PluginDependencyDeclaration dependency)
  {
    ArgumentNullException.ThrowIfNull(dependency);
    return dependency.BoundId(roleProviders);
  }

  /// <summary>Transitive dependents of families whose active generation was replaced or disabled.</summary>
  public ImmutableArray<string> DependentsOf(IEnumerable<string> parentIds)
  {
    ArgumentNullException.ThrowIfNull(parentIds);
    // Breadth-first search over reverse edges. Parent ids that are not in the graph are accepted
    // and simply match nothing.
    var parents = new HashSet<string>(
      parentIds, StringComparer.Ordinal);
    var affected = new HashSet<string>(parents, StringComparer.Ordinal);
    var queue = new Queue<string>(parents.Order(StringComparer.Ordinal));

    while (queue.TryDequeue(out var parent))
    {
      // Each dequeued parent triggers a scan of every candidate in ordinal order; affected.Add
      // stops a family from being enqueued twice.
      foreach (var candidate in candidates.Values.OrderBy(
        candidate => candidate.Key.PluginId, StringComparer.Ordinal))
      {
        if (candidate.Manifest.Dependencies.Any(
              dependency => BoundId(dependency) == parent) &&
            affected.Add(candidate.Key.PluginId))
        {
          queue.Enqueue(candidate.Key.PluginId);
        }
      }
    }

    // Only the dependents are returned. Example: if b depends on a and c depends on b, then
    // DependentsOf(["a"]) yields b, c.
    return [.. affected.Except(parents).Order(StringComparer.Ordinal)];
  }

  /// <summary>Resolves one candidate against prior healthy activations, returning failed simultaneous siblings as problems.</summary>
  public PluginDependencyResolution Resolve(
    CandidateKey candidate,
    IReadOnlyDictionary<string, CandidateKey> healthy)
  {
    ArgumentNullException.ThrowIfNull(candidate);
    ArgumentNullException.ThrowIfNull(healthy);
    // Both the family and the exact key must match the planned candidate.
    if (!candidates.TryGetValue(candidate.PluginId, out var selected) || selected.Key != candidate)
    {
      throw new ArgumentException("Resolve requires the exact planned candidate.", nameof(candidate));
    }

    if (roleProblems.TryGetValue(candidate.PluginId, out var roleProblem))
    {
      return new PluginDependencyResolution([], [roleProblem]);
    }

    if (Cycles.TryGetValue(candidate.PluginId, out var cycle))
    {
      return new PluginDependencyResolution([], [new PluginDiscoveryProblem(
        candidate.SourceLocation,
        "dependency-cycle",
        "Dependency cycle: " + string.Join(", ", cycle) + ".")]);
    }

    var parents = new List<CandidateKey>();
    var problems = new List<PluginDiscoveryProblem>();
    // Ordered by bound id; the ordinal comparer sorts unbound (null) ids first.
    foreach (var dependency in selected.Manifest.Dependencies.OrderBy(
      BoundId, StringComparer.Ordinal))
    {
      var boundId = BoundId(dependency);
      // An optional dependency that is unbound, unhealthy, or out of range is skipped without
      // producing a problem.
      if (boundId is null || !healthy.TryGetValue(boundId, out var parent))
      {
        if (dependency.Required)
        {
          problems.Add(new PluginDiscoveryProblem(
            candidate.SourceLocation,
            "dependency-unavailable",
            $"Required parent {boundId ?? dependency.DeclaredId} has no healthy active generation ({Bounds(dependency)})."));
        }

        continue;
      }

      // The healthy map must be keyed by the same family id as its value.
      if (parent.PluginId != boundId)
      {
        throw new ArgumentException("A healthy candidate must match its family key.", nameof(healthy));
      }

      if (!dependency.Accepts(parent.Version))
      {
        if (dependency.Required)
        {
          problems.Add(new PluginDiscoveryProblem(
            candidate.SourceLocation,
            "dependency-version",
            $"Required parent {boundId} is running {parent.Version}; expected {Bounds(dependency)}."));
        }

        continue;
      }

      parents.Add(parent);
    }

    return new PluginDependencyResolution([.. parents], [.. problems]);
  }

  /// <summary>
  /// Drops unbound dependencies and providers outside the selected set, so edges stay inside the
  /// graph.
  /// </summary>
  private IEnumerable<string> Parents(string id) =>
    candidates[id].Manifest.Dependencies.Select(BoundId)
      .OfType<string>().Where(candidates.ContainsKey).Order(StringComparer.Ordinal);

  /// <summary>
  /// Example: MinVersion "1.2" with no maximum yields "minimum 1.2, exclusive maximum unbounded".
  /// </summary>
  private static string Bounds(PluginDependencyDeclaration dependency) =>
    "minimum " + (dependency.MinVersion ?? "unbounded") +
    ", exclusive maximum " + (dependency.MaxVersionExclusive ?? "unbounded");

  /// <summary>
  /// Uses Tarjan's strongly connected components algorithm over the Parents edges.
  /// </summary>
  private ImmutableDictionary<string, ImmutableArray<string>> FindCycles()
  {
    var indices = new Dictionary<string, int>(StringComparer.Ordinal);
    var low = new Dictionary<string, int>(StringComparer.Ordinal);
    var stack = new Stack<string>();
    var stacked = new HashSet<string>(StringComparer.Ordinal);
    var cycles = ImmutableDictionary.CreateBuilder<string, ImmutableArray<string>>(StringComparer.Ordinal);
    var index = 0;

    void Visit(string id)
    {
      indices[id] = low[id] = index++;
      stack.Push(id);
      stacked.Add(id);
      foreach (var parent in Parents(id))
      {
        if (!indices.TryGetValue(parent, out var parentIndex))
        {
          Visit(parent);
          // A tree edge lets the child's lowest reachable index propagate upward.
          low[id] = Math.Min(low[id], low[parent]);
        }
        else if (stacked.Contains(parent))
        {
          // A back edge to a family still on the stack means both families lie in the same
          // component.
          low[id] = Math.Min(low[id], parentIndex);
        }
      }

      // Only the root of a component, whose low link equals its own index, pops that component.
      if (low[id] != indices[id])
      {
        return;
      }

      var members = new List<string>();
      string member;
      do
      {
        member = stack.Pop();
        stacked.Remove(member);
        members.Add(member);
      } while (member != id);

      // Single-member components are not recorded, so only components of two or more families
      // count as cycles.
      if (members.Count < 2)
      {
        return;
      }

      // Every member maps to the same sorted array, which Resolve prints in its cycle message.
      var component = members.Order(StringComparer.Ordinal).ToImmutableArray();
      foreach (var family in component)
      {
        cycles.Add(family, component);
      }
    }

    foreach (var id in candidates.Keys.Order(StringComparer.Ordinal))
    {
      if (!indices.ContainsKey(id))
      {
        Visit(id);
      }
    }

    return cycles.ToImmutable();
  }
}
