using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Video;

/// <summary>
/// Optional observation of work already owned elsewhere. How snapshots are
/// stored, sampled, projected, and retained is outside this library's scope.
/// <see cref="Error"/> is an adapter-translated client observation.
/// </summary>
public sealed record VideoJobSnapshot
{
    public VideoJobSnapshot(
        VideoJob Job,
        VideoJobState State,
        double? ProgressPercent = null,
        VideoOutput? Output = null,
        InferenceResourceFailure? Error = null)
    {
        // Output and Error are stored as given; nothing here ties them to State, so callers read
        // them according to State.
        this.Output = Output;
        this.Error = Error;
        this.Job = VideoData.Required(Job);
        this.State = VideoData.Defined(State);
        // ProgressPercent goes through VideoData.Finite both here and in its init accessor; null
        // stays allowed.
        this.ProgressPercent = VideoData.Finite(ProgressPercent);
    }

    /// <summary>Present only through the completed-output branch.</summary>
    public VideoOutput? Output { get; init; }

    /// <summary>Present only through the failed-observation branch.</summary>
    public InferenceResourceFailure? Error { get; init; }

    /// <summary>Ownership needed to observe the provider job.</summary>
    [JsonRequired]
    public VideoJob Job { get; init => field = VideoData.Required(value); }

    /// <summary>How to interpret Output or Error.</summary>
    [JsonRequired]
    public VideoJobState State { get; init => field = VideoData.Defined(value); }

    /// <summary>Optional advisory percentage, valid only from 0.0 through 100.0.</summary>
    public double? ProgressPercent { get; init => field = VideoData.Finite(value); }

    /// <summary>
    /// Optional advisory normalized model identifier supplied by the platform. This
    /// is not a trustworthy protocol echo.
    /// </summary>
    public string? ModelId { get; init; }

    /// <summary>
    /// The text form hides the job, output and error so logs carry no receipt or provider state.
    /// </summary>
    public override string ToString() => "VideoJobSnapshot { <observation> }";

    /// <summary>
    /// ModelId has no constructor parameter and is left out of the deconstruction, so it is set
    /// only through an initializer.
    /// </summary>
    public void Deconstruct(
        out VideoJob Job,
        out VideoJobState State,
        out double? ProgressPercent,
        out VideoOutput? Output,
        out InferenceResourceFailure? Error)
    {
        Job = this.Job;
        State = this.State;
        ProgressPercent = this.ProgressPercent;
        Output = this.Output;
        Error = this.Error;
    }
}
