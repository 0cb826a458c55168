/*
 * Describes a video job's output: a required ownership scope and provider state, plus optional
 * content type, duration, expiry, file name, file reference and resource descriptor. Scope and
 * ProviderState pass through VideoData helpers both in the constructor and in their init
 * accessors, so construction, object initializers and with-expressions all apply the same
 * handling. The other properties are stored as given, with no checks.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Media;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Common.Video;

/// <summary>
/// Versioned provider state for later cancellation, retry, or retrieval. Opaque
/// bytes are supplied at construction and deep-copied before storage; they are not
/// stable output content.
/// </summary>
public sealed record VideoOutput
{
    public VideoOutput(
        InferenceResourceScope Scope,
        JsonElement ProviderState,
        string? ContentType = null,
        TimeSpan? Duration = null,
        DateTimeOffset? ExpiresAt = null,
        string? FileName = null,
        ProviderFileReference? File = null,
        InferenceResourceDescriptor? Resource = null)
    {
        // Optional values are assigned unvalidated; null simply means the provider did not report
        // that detail.
        this.ContentType = ContentType;
        this.Duration = Duration;
        this.ExpiresAt = ExpiresAt;
        this.FileName = FileName;
        this.File = File;
        this.Resource = Resource;
        // Both required members go through the same helpers their init accessors use, so the
        // helpers run whichever way the record is built.
        this.Scope = VideoData.Required(Scope);
        this.ProviderState = VideoData.State(ProviderState);
    }

    public string? ContentType { get; init; }

    public TimeSpan? Duration { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public string? FileName { get; init; }

    public ProviderFileReference? File { get; init; }

    public InferenceResourceDescriptor? Resource { get; init; }

    /// <summary>Ownership needed to use or retrieve the provider artifact safely.</summary>
    [JsonRequired]
    public InferenceResourceScope Scope { get; init => field = VideoData.Required(value); }

    /// <summary>Copied provider-owned state; safe for async boundaries.</summary>
    [JsonRequired]
    public JsonElement ProviderState { get; init => field = VideoData.State(value); }

    /// <summary>
    /// Returns fixed text, so no scope, state or file detail appears in the string form.
    /// </summary>
    public override string ToString() => "VideoOutput { <receipt> }";

    /// <summary>
    /// Out parameters follow the constructor's parameter order, so positional deconstruction
    /// mirrors construction.
    /// </summary>
    public void Deconstruct(
        out InferenceResourceScope Scope,
        out JsonElement ProviderState,
        out string? ContentType,
        out TimeSpan? Duration,
        out DateTimeOffset? ExpiresAt,
        out string? FileName,
        out ProviderFileReference? File,
        out InferenceResourceDescriptor? Resource)
    {
        Scope = this.Scope;
        ProviderState = this.ProviderState;
        ContentType = this.ContentType;
        Duration = this.Duration;
        ExpiresAt = this.ExpiresAt;
        FileName = this.FileName;
        File = this.File;
        Resource = this.Resource;
    }
}
