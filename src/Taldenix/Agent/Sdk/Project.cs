/*
 * Defines immutable records that carry a project's settings and its build configuration, shaped
 * for System.Text.Json. ProjectUpdate holds the core project fields plus optional display and
 * directory settings. A BuildActionCommand pairs a shell command with an optional DotnetStep. The
 * DotnetStep gives a structured dotnet invocation with operation, target and optional switches.
 * BuildActionParameter describes placeholder-bearing glob patterns. Most optional members on the
 * build records carry JsonIgnore with WhenWritingNull, so a null value is left out of the JSON
 * rather than written as null. Readers must treat a missing property as null, and Restore, a plain
 * bool, is always written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using Taldenix.Common;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// The constructor takes the required fields, while ReadDirectories, AgentName, Icon, Color and
/// WorkingDirectory are init-only and default to null. A caller sets those in an object initializer
/// or a with-expression, for example `update with { Icon = "🌱" }`. None of these properties carries
/// JsonIgnore, so under default serializer options a null is written out as null. Record equality
/// compares GrantedDirectories and ReadDirectories by list reference, not by contents, so two
/// updates built from separate but identical lists are not equal.
/// </summary>
public sealed record ProjectUpdate(
	Guid ProjectId,
	string Name,
	IReadOnlyList<string> GrantedDirectories,
	string Instructions,
	ModelSelection DefaultModel,
	PermissionMode FilePermission
)
{
    /// <summary>
    /// Directories the agent can read but NOT write. Used for permission state display
    /// and reference documentation directories. The coding agent has access via OpenCode
    /// file patterns; non-coding agents can read these directories but cannot edit files.
    /// </summary>
    public IReadOnlyList<string>? ReadDirectories { get; init; }

	/// <summary>
	/// Custom display name for the project's agents (e.g., "Chloe").
	/// </summary>
	public string? AgentName { get; init; }

	/// <summary>
	/// Icon for the project's agents (e.g., "🌱").
	/// </summary>
	public string? Icon { get; init; }

	/// <summary>
	/// Color for the project's agents (e.g., "green").
	/// </summary>
	public string? Color { get; init; }

	/// <summary>
	/// The project's source working directory. If set, non-git projects (like Jobs)
	/// store build artifacts under <c>{WorkingDirectory}/build/</c> instead of the data directory.
	/// </summary>
	public string? WorkingDirectory { get; init; }
}

/// <summary>
/// A single command in a <see cref="BuildAction"/>.
/// </summary>
/// <param name="Command">The shell command to execute (e.g., <c>"dotnet build"</c>, <c>"dotnet test"</c>).</param>
/// <param name="WorkingDirectory">
/// Optional working directory override for this specific command. Defaults to the
/// project's source working directory if <see langword="null"/>.
/// </param>
public sealed record BuildActionCommand(
    string Command,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? WorkingDirectory = null
)
{
    /// <summary>
    /// Structured dotnet command. When set (and a catalog workspace is configured), the
    /// host executes the command via <c>catalog-api/dotnet</c> using the <c>TALDENIX_ACCESS_KEY</c>
    /// credential, bypassing bash tool restrictions. The <see cref="Command"/> property is
    /// preserved for audit and display purposes only.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DotnetStep? Dotnet { get; init; }

    /// <summary>
    /// For <c>publish nuget</c> in cloud context: the package-feed API credential name.
    /// Available as <c>TALDENIX_PACKAGE_FEED_KEY</c> env var inside catalog-api.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PackageFeedCredential { get; init; }
}

/// <summary>
/// Parameterized project structure discovery that informs the Initiate intent.
/// Patterns may contain <c>{paramName}</c> placeholders. When discovered files are
/// promoted to <see cref="ProjectFile"/>, the placeholders are replaced with values
/// extracted during initiation and stored in <see cref="ProjectFile.Params"/>.
/// </summary>
/// <param name="Name">Placeholder key used in <see cref="Pattern"/> (e.g. <c>"appName"</c> matches <c>{appName}</c>).</param>
/// <param name="Pattern">Glob pattern, may contain <c>{paramName}</c> placeholders.</param>
/// <param name="Description">Optional human-readable hint for the Initiate LLM.</param>
public sealed record BuildActionParameter(
    string Name,
    string Pattern,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Description
);

/// <summary>
/// Describes a single <c>catalog-api/dotnet</c> invocation.
/// Constructed from build configuration in server context, or directly in cloud context.
/// </summary>
/// <param name="Operation">dotnet operation: <c>build</c>, <c>test</c>, <c>pack</c>, <c>publish</c>.</param>
/// <param name="Target">
/// For <c>build</c>/<c>test</c>: project/solution path (relative to working directory).<br/>
/// For <c>pack</c>/<c>publish</c>: <c>console</c>, <c>docker</c>, or <c>nuget</c>.
/// </param>
/// <param name="Profile">Launch profile (e.g. <c>"pure"</c>, <c>"basic"</c>).</param>
/// <param name="Configuration">MSBuild configuration (<c>"Debug"</c> or <c>"Release"</c>).</param>
/// <param name="Framework">Target framework moniker (e.g. <c>"net11.0"</c>).</param>
/// <param name="Restore">Pass <c>--restore</c> so <c>dotnet pack/publish</c> restores before packing/publishing.</param>
public sealed record DotnetStep(
    string Operation,
    string Target,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Profile = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Configuration = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Framework = null,
    bool Restore = false
);
