namespace Taldenix.Agent.Sdk;

/// <summary>
/// What a tool publishes for one of its instances. Workbench gets the
/// presentation fields as-is; Surface receives the same snapshot through its
/// bridge contract; nothing is reformatted per host.
///
/// <para>
/// <see cref="Status"/> is shown as-is beside the tool's entry on its
/// navigation rail/row, and <see cref="ToolSourceTone"/> classifies it for
/// the theme's existing dot colours (waiting/running/healthy/error/off).
/// Tools own the vocabulary; there is no shared status enum.
/// </para>
/// <para>
/// <see cref="Summary"/> is the same at-a-glance content on both hosts (scope
/// line, two or three stats); <see cref="Details"/> are the grouped facts
/// shown on the tool's drill-down detail surface; <see cref="Actions"/> are
/// platform-owned command references.
///
/// <para>
/// <see cref="ControlKey"/> is the tool's own wire-stable handle for THIS
/// instance — a hint, not a new host-owned id: Surface registers group state
/// under `tool-source:{type-handle}:{ControlKey}` and routes
/// <c>tool_source.state.set</c> to it, and Workbench echoes it back with
/// Surface-bridge actions so those can be routed to the same instance.
/// Tools that supply one get collision-free claims. Choose it stably and
/// keep it unique across instances of the same tool.
///
/// <para>
/// A subset of Surface's <c>PanelBridgeDefinition</c> wire shape — same
/// label/value/tone facts, with the bridge's stat panels (<c>Heading</c>,
/// <c>FactGrid</c>, <c>Progress</c>) expressed as <c>Summary</c> facts, so
/// tools can author what both hosts render from one record. Fields the bridge
/// has but tools don't set here: <c>TabTitle</c>/<c>RendererMode</c> are the
/// registry descriptor's job; surface commands are <see cref="Actions"/>.
/// </para>
/// </para>
/// </para>
/// </para>
/// </summary>
public sealed record ToolSourceGroupSnapshot(
    string ControlKey,
    string DisplayName,
    Guid? ProjectId,
    ToolSourceStatus Status)
{
    /// <summary>
    /// Defaults to an empty array, so hosts can enumerate Summary without a null check when a tool
    /// publishes only a status. An init that sets it to null is not guarded here.
    /// </summary>
    public IReadOnlyList<ToolSourceFact> Summary { get; init; } = Array.Empty<ToolSourceFact>();
    /// <summary>
    /// Same empty default as Summary; a snapshot with no sections has no detail groups to render.
    /// Section order is the order of this list.
    /// </summary>
    public IReadOnlyList<ToolSourceDetailSection> Details { get; init; } = Array.Empty<ToolSourceDetailSection>();
    /// <summary>
    /// Empty by default. Each action's CommandId resolves through the platform command registry, so
    /// a tool adds entries here rather than handling commands itself.
    /// </summary>
    public IReadOnlyList<ToolSourceAction> Actions { get; init; } = Array.Empty<ToolSourceAction>();
}
