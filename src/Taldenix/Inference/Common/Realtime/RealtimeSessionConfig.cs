/*
 * Holds immutable settings for one realtime session, covering the model and its behaviour, tools,
 * audio, transcription, resumption and provider extras. There is no constructor and no validation:
 * every property is optional, is set through an object initializer and stays null when left out.
 * The three list properties send non-null input through RealtimeData.Copy and keep null as null.
 * ToString prints a fixed placeholder, so instructions and other values never show up in this
 * record's string output.
 */
using System.Collections.Generic;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Common.Realtime;

public sealed record RealtimeSessionConfig
{
    private readonly string modelId;
    private readonly string instructions;
    private readonly string voice;
    /// <summary>
    /// Null leaves the reasoning level unset; no default is substituted here.
    /// </summary>
    private readonly LlmReasoningLevel? reasoningEffort;
    private readonly IReadOnlyList<LlmToolDefinition> tools;
    private readonly IReadOnlyList<LlmHostedTool> hostedTools;
    private readonly RealtimeTurnDetection turnDetection;
    private readonly RealtimeAudioConfig inputAudio;
    private readonly RealtimeAudioConfig outputAudio;
    private readonly string transcriptionLanguage;
    private readonly IReadOnlyList<string> transcriptionKeyTerms;
    private readonly double? outputSpeed;
    private readonly RealtimeResumptionOptions resumption;
    private readonly RealtimeProviderOptions providerOptions;

    public string ModelId
    {
        get => modelId;
        init => modelId = value;
    }

    public string Instructions
    {
        get => instructions;
        init => instructions = value;
    }

    public string Voice
    {
        get => voice;
        init => voice = value;
    }

    public LlmReasoningLevel? ReasoningEffort
    {
        get => reasoningEffort;
        init => reasoningEffort = value;
    }

    /// <summary>
    /// A null list is stored directly without calling RealtimeData.Copy, so an unset list stays
    /// null.
    /// </summary>
    public IReadOnlyList<LlmToolDefinition> Tools
    {
        get => tools;
        init => tools = value is null ? null : RealtimeData.Copy(value);
    }

    public IReadOnlyList<LlmHostedTool> HostedTools
    {
        get => hostedTools;
        init => hostedTools = value is null ? null : RealtimeData.Copy(value);
    }

    public RealtimeTurnDetection TurnDetection
    {
        get => turnDetection;
        init => turnDetection = value;
    }

    public RealtimeAudioConfig InputAudio
    {
        get => inputAudio;
        init => inputAudio = value;
    }

    public RealtimeAudioConfig OutputAudio
    {
        get => outputAudio;
        init => outputAudio = value;
    }

    public string TranscriptionLanguage
    {
        get => transcriptionLanguage;
        init => transcriptionLanguage = value;
    }

    public IReadOnlyList<string> TranscriptionKeyTerms
    {
        get => transcriptionKeyTerms;
        init => transcriptionKeyTerms = value is null
            ? null
            : RealtimeData.Copy(value);
    }

    /// <summary>
    /// There is no range check here; any double, including zero or a negative value, is stored as
    /// given.
    /// </summary>
    public double? OutputSpeed
    {
        get => outputSpeed;
        init => outputSpeed = value;
    }

    public RealtimeResumptionOptions Resumption
    {
        get => resumption;
        init => resumption = value;
    }

    /// <summary>
    /// Typed as the abstract base, so any derived options record can be supplied.
    /// </summary>
    public RealtimeProviderOptions ProviderOptions
    {
        get => providerOptions;
        init => providerOptions = value;
    }

    public override string ToString() => "RealtimeSessionConfig { <configuration> }";
}
