/*
 * Media source located by URL; JSON lacking the url property fails.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System;
using System.Text.Json.Serialization;

public sealed record UrlMediaSource(
    [property: JsonRequired] Uri Url
) : InferenceMediaSource;
