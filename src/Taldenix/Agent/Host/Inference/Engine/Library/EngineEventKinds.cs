/*
 * String identifiers, all lowercase and hyphen-separated, that name kinds of engine events.
 */
namespace Taldenix.Agent.Host.Inference.Engine.Library;

/// <summary>
/// Being const, each value is compiled into calling assemblies, so a changed string reaches them
/// only after they are rebuilt.
/// </summary>
public static class EngineEventKinds
{
    public const string TextDelta = "text-delta";
    public const string ReasoningDelta = "reasoning-delta";
    public const string RefusalDelta = "refusal-delta";
    public const string Activity = "activity";
    /// <summary>
    /// These tool-call values share one stem, with started and arguments-delta forms beside the
    /// bare name; the hosted set uses progress instead.
    /// </summary>
    public const string ToolCallStarted = "tool-call-started";
    public const string ToolCallArgumentsDelta = "tool-call-arguments-delta";
    public const string ToolCall = "tool-call";
    public const string StructuredOutputSnapshot = "structured-output-snapshot";
    public const string UsageDelta = "usage-delta";
    public const string Citation = "citation";
    public const string HostedToolCallStarted = "hosted-tool-call-started";
    public const string HostedToolCallProgress = "hosted-tool-call-progress";
    public const string HostedToolCall = "hosted-tool-call";
    public const string ShellCall = "shell-call";
    public const string ImageProgress = "image-progress";
}
