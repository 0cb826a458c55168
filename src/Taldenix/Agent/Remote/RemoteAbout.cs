/*
 * Immutable records that hold version, build, runtime and operating-system strings plus a list of
 * modules.
 */
namespace Taldenix.Agent.Remote;

/// <summary>
/// ModulesUnavailable is the only nullable member.
/// </summary>
public sealed record RemoteAbout(
    string AppVersion,
    string Build,
    string SourceCommit,
    string SdkVersion,
    string Runtime,
    string OperatingSystem,
    IReadOnlyList<RemoteAboutModule> Modules,
    string? ModulesUnavailable);

public sealed record RemoteAboutModule(string Id, string Name, string Kind, string Version);
