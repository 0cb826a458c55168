using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Observable versions shown by <c>/about</c>.
/// </summary>
public sealed record AboutView(
    string AppVersion,
    string Build,
    string SourceCommit,
    string SdkVersion,
    string Runtime,
    string OperatingSystem,
    IReadOnlyList<AboutModuleView> Modules,
    string? ModulesUnavailable);
