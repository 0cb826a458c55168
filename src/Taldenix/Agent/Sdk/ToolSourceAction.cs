using System.Text.Json;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Platform-owned command reference a publishing tool asks Workbench or
/// Surface to rebuild as a real pill or UI action. <see cref="CommandId"/> is
/// always resolved through the platform's command registry (the same
/// dictionary that backs <c>tool_source.command</c>), never a tool-private
/// command table.
///
/// <para>
/// <see cref="Arguments"/> uses the native JSON value type rather than raw
/// text, so both hosts pass the same typed payload the registry expects.
/// </para>
/// </summary>
public sealed record ToolSourceAction(
    string Label,
    string CommandId,
    JsonElement Arguments);
