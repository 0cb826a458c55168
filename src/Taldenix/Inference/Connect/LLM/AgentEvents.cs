/*
 * Defines agent event records whose init accessors pass each value through checking helpers before
 * storing it. The image event rejects a blank turn id, and the two observation events reject
 * unknown JSON members and undefined enum values. Those two events also store copies of tool
 * presentations and content lists made by AgentObservationData, and override ToString with fixed
 * text so printing the record shows none of its members. For content observations, ItemId and Mode
 * check each other in whichever is set second, and AgentObservationData.Validate repeats the
 * identity, kind and mode checks on a finished event.
 */
namespace Taldenix.Inference.Connect.LLM;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;


public sealed record LlmAgentImageOutputEvent : LlmAgentEvent
{
    public override string TurnId
        { get => base.TurnId;
          // Setting TurnId throws ArgumentException for null, empty or whitespace text, so a set
          // turn id is never blank.
          [param: AllowNull] init => base.TurnId = HostedEventFacts.Identity(value); }
    public required string ItemId
        { get; init; }
    public required LlmResourceAttachment Image
        { get; init; }
    public required string MediaType
        { get; init; }
}
/// <summary>
/// Each helper throws on bad input and otherwise returns its argument unchanged, so it can wrap a
/// value inline in an initializer.
/// </summary>
internal static class HostedEventFacts
{
    /// <summary>
    /// The thread and turn checks only serve to throw; only the request id is returned. Scope("t",
    /// " ", "r") throws at the turn before the request is looked at.
    /// </summary>
    internal static string Scope(string thread, string turn,
    string request) { Identity(thread); Identity(turn); return Identity(request); }
    internal static string Identity(string value) { ArgumentException.
    ThrowIfNullOrWhiteSpace(value); return value; }
    internal static T Required<T>(T value) where T : class {
    ArgumentNullException.ThrowIfNull(value); return value; }
    /// <summary>
    /// A value cast from a number the enum does not declare, such as (SomeEnum)99, fails
    /// Enum.IsDefined and throws ArgumentOutOfRangeException.
    /// </summary>
    internal static T Defined<T>(T value) where T : struct, Enum
    { if (!Enum.IsDefined(value)) throw new
    ArgumentOutOfRangeException(nameof(value)); return value; }
}
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentToolPresentationEvent : LlmAgentEvent
{
    [JsonRequired]
    public override string ThreadId
        { get => base.ThreadId;
          init => base.ThreadId = CallerData.Id(value); }
    [JsonRequired]
    public override string? TurnId
        { get => base.TurnId;
          init => base.TurnId = CallerData.OptionalId(value); }
    [JsonRequired]
    public LlmAgentToolPresentation Tool
        { get; init => field = AgentObservationData.Tool(value); }
    [JsonRequired]
    public bool IsReplay
        { get; init; }
    public override string ToString() => "LlmAgentToolPresentationEvent { <redacted> }";
}
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentContentObservationEvent : LlmAgentEvent
{
    [JsonRequired]
    public override string ThreadId
        { get => base.ThreadId;
          init => base.ThreadId = CallerData.Id(value); }
    [JsonRequired]
    public override string? TurnId
        { get => base.TurnId;
          init => base.TurnId = CallerData.OptionalId(value); }
    [JsonRequired]
    public string ItemId
        { get; init { field = AgentObservationData.Item(
          value, Mode); itemIdSet = true; } }
    /// <summary>
    /// Records that ItemId has been assigned, so the Mode setter can tell an unset ItemId from one
    /// that was set to null.
    /// </summary>
    private bool itemIdSet;
    [JsonRequired]
    public LlmAgentContentObservationKind Kind
        { get; init => field = AgentObservationData.Kind(value); }
    /// <summary>
    /// This setter checks against the current ItemId once it is set. Until then the ItemId setter
    /// runs the Replace check.
    /// </summary>
    [JsonRequired]
    public LlmAgentContentObservationMode Mode
        { get; init => field = AgentObservationData.Mode(value,
          itemIdSet ? ItemId : string.Empty); }
    [JsonRequired]
    public bool IsReplay
        { get; init; }
    [JsonRequired]
    public IReadOnlyList<LlmAgentPresentedContentBlock> Content
        { get; init => field = AgentObservationData.Content(value); }
    public override string ToString() => "LlmAgentContentObservationEvent { <redacted> }";
}
internal static class AgentObservationData
{
    /// <summary>
    /// The mode is checked against the item id before the thread id, so an invalid mode throws even
    /// when the thread id is valid.
    /// </summary>
    internal static string Thread(string threadId, string? itemId,
    LlmAgentContentObservationMode mode)
    { Mode(mode, CallerData.OptionalId(itemId)); return
    CallerData.Id(threadId); }
    internal static string Item(string? itemId,
    LlmAgentContentObservationMode mode)
    { string? value = CallerData.OptionalId(itemId); Mode(mode,
    value); return value; }
    internal static LlmAgentContentObservationKind Kind(
    LlmAgentContentObservationKind value)
    { if (!Enum.IsDefined(value)) throw new
    ArgumentOutOfRangeException(nameof(value)); return value; }
    /// <summary>
    /// Only null counts as missing. Replace with "" passes, which is why the Mode setter passes
    /// string.Empty while ItemId is still unset.
    /// </summary>
    internal static LlmAgentContentObservationMode Mode(
    LlmAgentContentObservationMode value, string? itemId)
    { if (!Enum.IsDefined(value)) throw new
    ArgumentOutOfRangeException(nameof(value)); if (value is
    LlmAgentContentObservationMode.Replace && itemId is null) throw
    new ArgumentException(
    "Replacing observed content requires an actual item identity.", nameof(itemId));
    return value; }
    /// <summary>
    /// Accepts object and casts it, so a value that is not an LlmAgentEvent throws
    /// InvalidCastException. The checks here run on the finished event whatever order its
    /// initializers ran in.
    /// </summary>
    internal static void Validate(object value)
    { LlmAgentEvent item = (LlmAgentEvent)value;
      CallerData.Id(item.ThreadId); CallerData.OptionalId(item.TurnId);
      if (item is LlmAgentContentObservationEvent content)
      { Kind(content.Kind); Mode(content.Mode,
      CallerData.OptionalId(content.ItemId)); } }
    /// <summary>
    /// Returns a with-copy whose Content and Locations are new lists, with each location copied by
    /// its own with expression. RawInput and RawOutput are reassigned their current values.
    /// </summary>
    internal static LlmAgentToolPresentation
    Tool(LlmAgentToolPresentation value)
    { ArgumentNullException.ThrowIfNull(value); return value with
      { RawInput = value.RawInput, RawOutput = value.RawOutput, Content =
        CallerData.List(value.Content.Select(
        ToolContent).ToArray()), Locations =
        CallerData.List(value.Locations.Select(
        location => location with { }).ToArray()) }; }
    internal static IReadOnlyList<LlmAgentPresentedContentBlock>
    Content(IReadOnlyList<LlmAgentPresentedContentBlock> value)
    { ArgumentNullException.ThrowIfNull(value); return
      CallerData.List(value.Select(Block) .ToArray()); }
    /// <summary>
    /// Diffs and terminals are copied as they are, and presented content also has its inner block
    /// rebuilt. Any other subtype throws.
    /// </summary>
    private static LlmAgentToolPresentationContent ToolContent(
    LlmAgentToolPresentationContent value) => value switch
    { LlmAgentToolPresentedContent content => content with
      { Content = Block(content.Content) },
      LlmAgentToolPresentedDiff diff => diff with { },
      LlmAgentToolPresentedTerminal terminal => terminal with { },
      _ => throw new ArgumentException(
      "Unknown tool presentation content.", nameof(value)) };
    /// <summary>
    /// The cast on the first arm gives the switch its common block type, so the trailing with can
    /// set Annotations. Null annotations stay null, and otherwise Audience is copied into a new
    /// list.
    /// </summary>
    private static LlmAgentPresentedContentBlock
    Block(LlmAgentPresentedContentBlock value) => (value switch
    { LlmAgentPresentedText text =>
    (LlmAgentPresentedContentBlock)(text with { }),
      LlmAgentPresentedImage image => image with
      { Data = image.Data },
      LlmAgentPresentedAudio audio => audio with
      { Data = audio.Data },
      LlmAgentPresentedResourceLink link =>
      link with { },
      LlmAgentPresentedEmbeddedResource resource =>
      resource with { Resource = resource.Resource switch
      { LlmAgentPresentedResourceText text => text with { },
        LlmAgentPresentedResourceBytes bytes =>
        bytes with { Data = bytes.Data },
        _ => throw new ArgumentException(
        "Unknown presented resource body.", nameof(value)) } },
      _ => throw new ArgumentException(
      "Unknown presented content block.", nameof(value)) }) with
      { Annotations = value.Annotations is
      { } annotations ? annotations with
      { Audience = CallerData.List(
      annotations.Audience.ToArray()) } : null };
}
