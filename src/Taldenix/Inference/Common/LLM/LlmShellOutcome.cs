using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// How a non-background shell call ended if it reached a known completion result.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind",
                 IgnoreUnrecognizedTypeDiscriminators = true,
                 UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FallBackToNearestAncestor)]
[JsonDerivedType(typeof(LlmShellExitedOutcome), typeDiscriminator: "exited")]
[JsonDerivedType(typeof(LlmShellTimedOutOutcome), typeDiscriminator: "timedOut")]
[EditorBrowsable(EditorBrowsableState.Advanced)]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public abstract record LlmShellOutcome;

/// <summary>
/// The foreground command reached its process-exited result.
/// </summary>
/// <param name="ExitCode">The command's integer process-exit code.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmShellExitedOutcome(
    [property: JsonRequired] int ExitCode) : LlmShellOutcome;

/// <summary>
/// The foreground command did not complete within its per-call limit.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmShellTimedOutOutcome : LlmShellOutcome;
