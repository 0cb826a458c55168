using System.Text.Json;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Describes a callable tool by its schemas, side effect and ordering needs; OutputSchema and
/// PrimaryInput may be null when the tool declares none. Flags below default to false, so a tool is
/// neither read-only compatible, process-wrapping nor protected unless it opts in.
/// </summary>
public sealed record AgentToolDefinition(
    string Id,
    string Description,
    JsonElement InputSchema,
    JsonElement? OutputSchema,
    ToolEffect Effect,
    bool RequiresSequentialExecution,
    PrimaryInputDeclaration? PrimaryInput = default)
{
    /// <summary>True when this tool is safe to execute under a read-only ownership claim.</summary>
    public bool ReadOnlyCompatible { get; init; }

    /// <summary>Controls what turn history retains for this tool's output after its outcome is learned.</summary>
    public ToolOutputKeep OutputKeep { get; init; }

    /// <summary>
    /// True when this tool launches a subprocess wrapped by its <see cref="SandboxProfile"/>
    /// and can consume the runner's pre-fork sandbox stage. The pre-fork launch path fails
    /// closed for tools that do not wrap a process.
    /// </summary>
    public bool RequiresProcess { get; init; }

    /// <summary>
    /// Opts every result of this tool into at-rest encryption for history,
    /// regardless of size or query flags — for highly sensitive, never indexed
    /// tools. Distinct from <see cref="OutputKeep"/>, which governs turn-history
    /// retention rather than search indexing.
    /// </summary>
    public bool ProtectedResults { get; init; }
}
