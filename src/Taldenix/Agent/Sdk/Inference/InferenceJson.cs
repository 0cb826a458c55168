namespace Taldenix.Agent.Sdk.Inference;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Frozen camelCase JSON options for provider inference wire contracts. Enum
/// values are written as kebab-case strings.
/// </summary>
public static class InferenceJson
{
    /// <summary>
    /// Applies the camelCase wire naming, out-of-order metadata tolerance,
    /// kebab-case enum strings, and credential dropping to a JSON options instance.
    /// </summary>
    /// <param name="options">Options instance to configure before first use.</param>
    public static void Configure(JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Properties are written in camelCase, so a member named FileId is written as "fileId".
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        // Lets the type discriminator appear after other properties, as provider payloads may
        // order them freely.
        options.AllowOutOfOrderMetadataProperties = true;
        // Enums are written in kebab-case, so WorkspaceWrite becomes "workspace-write"; integer
        // values are still accepted when reading.
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower, allowIntegerValues: true));
        // Every credential is dropped from JSON in both directions.
        options.Converters.Add(new ProviderAuthorizationDropConverter());
        // Sets typed as IReadOnlySet are read as arrays.
        options.Converters.Add(new ReadOnlySetJsonConverterFactory());
    }

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions();
        Configure(options);
        // Freezing the options stops later changes, and filling in the default resolver lets the
        // options be used at once.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    /// <summary>Immutable options used by the inference contracts.</summary>
    public static JsonSerializerOptions Options { get; } = Create();
}
