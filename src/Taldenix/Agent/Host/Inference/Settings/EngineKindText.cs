/*
 * Turns an engine kind's task list into readable words, such as "text generation, search by
 * meaning" for a kind whose tasks are TextGeneration and Embedding. Tasks joins the labels with ",
 * " in the order the tasks are listed.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Agent.Host.Inference.Settings;

/// <summary>Words for an engine kind, shared by its setup card and its settings.</summary>
internal static class EngineKindText
{
    public static string Tasks(InferenceSetupDefinition kind) =>
        string.Join(", ", kind.Implementation.Tasks.Select(Task));

    /// <summary>
    /// Known tasks get a fixed label; any other value falls back to its enum name.
    /// </summary>
    private static string Task(InferenceTask task) => task switch
    {
        InferenceTask.TextGeneration => "text generation",
        InferenceTask.ImageGeneration => "image generation",
        InferenceTask.SpeechSynthesis => "speech synthesis",
        InferenceTask.AudioGeneration => "audio generation",
        InferenceTask.SpeechTranscription => "speech transcription",
        InferenceTask.Decision => "decisions",
        InferenceTask.VideoGeneration => "video generation",
        InferenceTask.RealtimeVoice => "realtime voice",
        InferenceTask.Embedding => "search by meaning",
        _ => task.ToString(),
    };
}
