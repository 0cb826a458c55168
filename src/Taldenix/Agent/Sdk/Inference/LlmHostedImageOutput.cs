namespace Taldenix.Agent.Sdk.Inference;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// Hosted image-generation output.
/// </summary>
public sealed record LlmHostedImageOutput(
    [property: JsonRequired] ReadOnlyMemory<byte> Data,
    [property: JsonRequired] string MediaType
) : LlmHostedToolOutput;
