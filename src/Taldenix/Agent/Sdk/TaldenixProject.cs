/*
 * Immutable records describe a project's build setup and are shaped for System.Text.Json: a
 * ProjectConfiguration holds build actions, build profiles with their launchers, and actions tied
 * to other systems by name. Optional lists default to empty arrays rather than null, so they can
 * be iterated without null checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

public sealed record BuildAction(string Name, string Description, IReadOnlyList<BuildActionCommand> Commands)
{
    public IReadOnlyList<BuildActionCommand> Commands { get; init; } = Commands;
    /// <summary>
    /// Defaults to "custom" when neither the creator nor the deserialized input supplies a value.
    /// </summary>
    public string Purpose { get; init; } = "custom";
    /// <summary>
    /// Both paths are omitted from serialized JSON while null instead of being written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostBundlePath { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PluginPackagePath { get; init; }
    public IReadOnlyList<BuildActionParameter> Parameters { get; init; } = Array.Empty<BuildActionParameter>();
    public IReadOnlyList<string> OperatingSystems { get; init; } = Array.Empty<string>();
}

public sealed record BuildProfile(string Name, BuildLauncher Launcher, string TestRunner)
{
    public IReadOnlyList<string> OperatingSystems { get; init; } = Array.Empty<string>();
}

public sealed record BuildLauncher(string Executable, IReadOnlyList<string> Arguments);

public sealed record ProjectConfiguration(IReadOnlyList<BuildAction> BuildActions)
{
    public IReadOnlyList<BuildProfile> BuildProfiles { get; init; } = Array.Empty<BuildProfile>();
    public string SystemName { get; init; } = string.Empty;
    public IReadOnlyList<OtherSystemAction> OtherSystemActions { get; init; } = Array.Empty<OtherSystemAction>();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DefaultBuildProfile { get; init; }

    /// <summary>
    /// Shared instance with no build actions, an empty SystemName and a null DefaultBuildProfile.
    /// </summary>
    public static ProjectConfiguration Empty { get; } = new(Array.AsReadOnly(Array.Empty<BuildAction>()));
}

public sealed record OtherSystemAction(string Name, IReadOnlyList<string> SystemNames);
