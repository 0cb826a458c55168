using System.Collections.Immutable;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The user roots inspected on a particular scan, with the problems met reading them.</summary>
public sealed record UserPackageRoots(
  string Plugins, string Extensions, ImmutableArray<PluginDiscoveryProblem> Problems);

/// <summary>Package roots for the plugin host.</summary>
public sealed class PluginHostOptions
{
  /// <summary>For fixed roots (typically tests): never a scan error.</summary>
  public PluginHostOptions(
    string userRoot, string bundledRoot,
    string extensionUserRoot, string extensionBundledRoot)
    : this(
      _ => Task.FromResult(new UserPackageRoots(
        userRoot, extensionUserRoot, [])),
      bundledRoot, extensionBundledRoot)
  {
  }

  /// <summary>The user roots are read through the callback, which reports problems per root.</summary>
  public PluginHostOptions(
    Func<CancellationToken, Task<UserPackageRoots>> readUserRoots,
    string bundledRoot, string extensionBundledRoot)
  {
    this.readUserRoots = readUserRoots ?? throw new ArgumentNullException(nameof(readUserRoots));
    this.BundledRoot = bundledRoot ?? throw new ArgumentNullException(nameof(bundledRoot));
    this.ExtensionBundledRoot = extensionBundledRoot
      ?? throw new ArgumentNullException(nameof(extensionBundledRoot));
  }

  public string BundledRoot { get; }
  public string ExtensionBundledRoot { get; }
  private readonly Func<CancellationToken, Task<UserPackageRoots>> readUserRoots;
  public Task<UserPackageRoots> ReadUserRootsAsync(
    CancellationToken cancellationToken = default) =>
    readUserRoots(cancellationToken);

  /// <summary>A candidate with a fully qualified source outside both bundled roots is user-installed;
  /// a relative source location never is.</summary>
  public bool IsUserInstalled(CandidateKey candidate)
  {
    ArgumentNullException.ThrowIfNull(candidate);
    // A relative source cannot be compared with the roots, so it is treated as bundled rather than
    // user-installed.
    if (!Path.IsPathFullyQualified(candidate.SourceLocation))
    {
      return false;
    }
    var source = PathRules.Current.Resolve(candidate.SourceLocation);
    // A relative bundled root contains nothing, so a source is then judged only against the other
    // root.
    bool Within(string root) => Path.IsPathFullyQualified(root) &&
      PathContainment.IsWithin(source, PathRules.Current.Resolve(root));
    // User-installed means outside both bundled roots; the user roots themselves are not
    // consulted.
    return !Within(BundledRoot) && !Within(ExtensionBundledRoot);
  }
}
