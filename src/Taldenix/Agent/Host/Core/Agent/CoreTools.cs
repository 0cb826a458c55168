using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>A built-in tool descriptor; InputSchema is JSON Schema. Effect is the authored tool effect, OutputKeep
/// how the tool's output is kept, and ReadOnlyCompatible the authored static capability for read-only use.</summary>
public sealed record CoreToolDescriptor(string Name, string Description, JsonElement InputSchema, ToolEffect Effect, bool ReadOnlyCompatible, ToolOutputKeep OutputKeep);
/// <summary>
/// HelpGroups defaults to empty, so facts built from a mode alone carry no help groups.
/// </summary>
public sealed record ToolContextFacts(PermissionMode Mode) { public IReadOnlyList<string> HelpGroups { get; init; } = []; }
public sealed record ToolInvocation(string Name, JsonElement Arguments, AgentToolContext Context);
/// <summary>
/// Input and Error are both nullable; the shown code does not require exactly one of them to be
/// set.
/// </summary>
public sealed record PrimaryInputRead(PrimaryInput? Input, string? Error);
