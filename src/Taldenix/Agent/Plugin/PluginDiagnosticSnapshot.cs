using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// A by-value snapshot of plugin composition state communicated at a diagnostic boundary.
/// </summary>
/// <param name="CatalogRevision">A snapshot-atomic monotone plugin-catalogue generation.</param>
/// <param name="Plugins">Plugin diagnostics.</param>
public sealed record PluginDiagnosticSnapshot(
  long CatalogRevision,
  IReadOnlyList<PluginDiagnostic> Plugins);

/// <summary>
/// Describes plugin composition state, record by record, at a diagnostic boundary.
/// </summary>
/// <param name="Id">Required normalized catalogue identifier.</param>
/// <param name="CoreRole">Current core-catalogue membership or none.</param>
/// <param name="InstalledCandidates">All catalogue-discovered candidates retained for this identifier.</param>
/// <param name="SelectedCandidate">Catalogue selection, absent for catalogue-only quarantine records.</param>
/// <param name="Running">Authoritative running build, absent unless tripartite evidence exists.</param>
/// <param name="Lifecycle">Closed interpreted current lifecycle state.</param>
/// <param name="Reason">Bounded plugin-owned reason, or any empty value when unavailable.</param>
public sealed record PluginDiagnostic(
  string Id,
  string CoreRole,
  IReadOnlyList<PluginCandidateDiagnostic> InstalledCandidates,
  PluginCandidateDiagnostic? SelectedCandidate,
  RunningPlugin? Running,
  string Lifecycle,
  string Reason)
{
  /// <summary>
  /// Diagnostic code of the most recent failure, if any.
  /// </summary>
  public string? DiagnosticCode { get; init; }

  /// <summary>
  /// Time at which the plugin was blocked, if any.
  /// </summary>
  public DateTimeOffset? BlockedAt { get; init; }
}

/// <summary>
/// An installed plugin file's plugin-owned identity and location.
/// </summary>
/// <param name="Version">Plugin-owned assembly metadata, retained as text.</param>
/// <param name="SourceLocation">Physical file location observed by the catalogue.</param>
public sealed record PluginCandidateDiagnostic(
  string Version,
  string SourceLocation);

/// <summary>
/// The exact running plugin build described by a diagnostic.
/// </summary>
/// <param name="Candidate">Running selected-candidate metadata.</param>
/// <param name="GenerationId">Plugin-owned load/unload generation identity.</param>
/// <param name="BuildIdentity">Type-bearing plugin object build identity.</param>
/// <param name="Commands">Plugin-owned commands registered under this running build only.</param>
public sealed record RunningPlugin(
  PluginCandidateDiagnostic Candidate,
  Guid GenerationId,
  string BuildIdentity,
  IReadOnlyList<string> Commands);

/// <summary>
/// Describes the running Agent application.
/// </summary>
/// <param name="Version">Loaded Agent application assembly version.</param>
/// <param name="Build">Short Agent Git build identity, or Unavailable.</param>
/// <param name="OperatingSystem">Describes the host operating system.</param>
public sealed record ApplicationInfo(
  string Version,
  string Build,
  string OperatingSystem)
{
  /// <summary>
  /// Reports whether prompt and display coordination is absent.
  /// </summary>
  public bool Headless { get; init; }
}
