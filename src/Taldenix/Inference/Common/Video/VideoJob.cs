using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Video;

/// <summary>
/// Provider-scoped receipt for asynchronous retrieval. The platform-owned service
/// supplies the authenticated model, provider target, and business context.
/// </summary>
public sealed record VideoJob
{
    /// <summary>
    /// Both values are checked here and again in each init accessor, so a receipt built directly or
    /// copied with "with" keeps the same rules.
    /// </summary>
    public VideoJob(string ProviderJobId, InferenceResourceScope Scope)
    {
        this.ProviderJobId = VideoData.Identity(ProviderJobId);
        this.Scope = VideoData.Required(Scope);
    }

    /// <summary>Provider job identifier. This is not an internal operation id.</summary>
    [JsonRequired]
    public string ProviderJobId { get; init => field = VideoData.Identity(value); }

    /// <summary>Ownership needed to obtain or retry the provider job safely.</summary>
    [JsonRequired]
    public InferenceResourceScope Scope { get; init => field = VideoData.Required(value); }

    /// <summary>
    /// The receipt text hides the job id and scope so logs cannot reveal them.
    /// </summary>
    public override string ToString() => "VideoJob { <receipt> }";

    /// <summary>
    /// The positional order of the deconstruction matches the constructor, so reordering either
    /// breaks positional callers.
    /// </summary>
    public void Deconstruct(out string ProviderJobId, out InferenceResourceScope Scope)
    {
        ProviderJobId = this.ProviderJobId;
        Scope = this.Scope;
    }
}
