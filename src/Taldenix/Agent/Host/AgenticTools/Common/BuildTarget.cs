using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>A solution or project the build tools can name: its kind, the frameworks it targets
/// (complete unless one came from an MSBuild property) and the test runner it appears to use.</summary>
public sealed record BuildTarget(string Path, string Kind, IReadOnlyList<string> Frameworks, bool FrameworksComplete, string? Runner);

/// <summary>A workspace with its declared configuration and the hash of the declaration file,
/// null when the workspace declares none.</summary>
public sealed record WorkspaceConfiguration(string Workspace, ProjectConfiguration Configuration, string? ConfigHash);
