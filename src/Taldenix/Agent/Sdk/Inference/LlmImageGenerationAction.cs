/*
 * Represents image-generation actions as an open set of strings: three named instances, a Known
 * list, and Parse for other strings. Equality, hashing and ToString all read Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// High-level action the model is asked to perform when generating an image. Maps to <c>LLM-IMAGE-GENERATION-ACTION.json</c>.
/// </summary>
[JsonConverter(typeof(OpenEnumJsonConverter<LlmImageGenerationAction>))]
public readonly record struct LlmImageGenerationAction : IOpenEnumeration<LlmImageGenerationAction>
{
    private readonly string? value;

    private LlmImageGenerationAction(string value) => this.value = value;

    public static LlmImageGenerationAction Auto { get; } = new("auto");

    public static LlmImageGenerationAction Generate { get; } = new("generate");

    public static LlmImageGenerationAction Edit { get; } = new("edit");

    public static IReadOnlyList<LlmImageGenerationAction> Known { get; } = [Auto, Generate, Edit];

    /// <summary>
    /// A null field reads as "auto", so default(LlmImageGenerationAction), the tool's default
    /// Action, equals Auto.
    /// </summary>
    public string Value => value ?? "auto";

    public bool IsKnown => Known.Contains(this);

    public static LlmImageGenerationAction Parse(string value)
        => OpenEnumeration.Parse<LlmImageGenerationAction>(value, unknown => new LlmImageGenerationAction(unknown));

    /// <summary>
    /// This compares Value rather than the raw field, so a null field and "auto" are equal, and
    /// "Edit" differs from "edit".
    /// </summary>
    public bool Equals(LlmImageGenerationAction other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    /// <summary>
    /// This hashes the same Value that Equals compares, so equal instances get equal hashes.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;
}
