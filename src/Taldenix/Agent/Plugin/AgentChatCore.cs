/*
 * Declares immutable records that carry a snapshot of a live conversation, its tool calls and tool
 * outputs, plus host notices. It also registers a routed event that reports an activated link
 * target. The records hold data only, and the event args pass the target string along unchanged.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Taldenix.Common.Markdown;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging.Abstractions;
using Avalonia.Input;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Messages, Reasoning and Progress use initializers, so a snapshot built without setting them gets
/// an empty list or empty strings instead of null.
/// </summary>
public sealed record LiveConversation(bool Busy, string Streaming, long Revision, IReadOnlyList<WaitingMessage> Waiting)
{
    public IReadOnlyList<LiveTranscriptEntry> Messages { get; init; } = [];
    public string Reasoning { get; init; } = ""; public string Progress { get; init; } = "";
    public Guid? ActiveResponseId { get; init; } public int MessageOffset { get; init; } public bool HasOlderMessages { get; init; } public bool CanSteer { get; init; }
}
public sealed record LiveTranscriptCall(string CallId, string Label, string Arguments, bool Running, bool? Success, ToolProgress Progress);
public sealed record LiveTranscriptOutput(string CallId, AgentToolResult Result, IReadOnlyList<ToolContentOmission> OmittedContent,
    HumanQuestionState? HumanState, string HumanAnswer, ConversationQuestionState? PeerState, string PeerReply);

public sealed record HostNotice(string Title, string Message, ToastLevel Level, string FeatureId = "");
public static class LinkActivation
{ public static readonly RoutedEvent<LinkActivatedEventArgs> ActivatedEvent = RoutedEvent.Register<LinkActivatedEventArgs>("LinkActivated", RoutingStrategies.Bubble, typeof(LinkActivation)); }
public sealed class LinkActivatedEventArgs(RoutedEvent @event, string target) : RoutedEventArgs(@event) { public string Target { get; } = target; }
