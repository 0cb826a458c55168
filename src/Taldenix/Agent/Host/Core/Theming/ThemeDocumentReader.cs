/*
 * Parses theme JSON strictly and returns a normalised theme definition. Read parses the text,
 * checks the schema version and passes the embedded theme to Validate, which can also be called on
 * its own. Validate checks identity, colours, fonts, brand and chrome, then returns a copy with
 * the validated parts swapped in.
 */
using System;
using System.Collections.Frozen;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AngleSharp.Css.Dom;
using AngleSharp.Css.Parser;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>Strict reader for a supported theme document.</summary>
public static class ThemeDocumentReader
{
    /// <summary>
    /// Unknown members fail, and a missing required parameter or a null for a non-nullable member
    /// such as Id throws instead of binding.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static ThemeDefinition Read(string json)
    {
        using JsonDocument document = JsonDocument.Parse(
            json,
            new JsonDocumentOptions { AllowDuplicateProperties = false });
        // A JSON literal null at the root deserialises to null and is reported here.
        ThemeDocument model = JsonSerializer.Deserialize<ThemeDocument>(document.RootElement, Json) ??
                              throw new InvalidDataException("A theme file requires an object.");
        if (model.SchemaVersion is not (1 or 2))
        {
            throw new InvalidDataException(
                $"Unsupported theme schema version {model.SchemaVersion}.");
        }
        // Fonts are allowed only in version 2 documents.
        if (model.SchemaVersion == 1 && model.Theme.Fonts is not null)
        {
            throw new InvalidDataException("Embedded fonts require theme schema version 2.");
        }

        return Validate(model.Theme);
    }

    public static ThemeDefinition Validate(ThemeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (string.IsNullOrWhiteSpace(definition.Id) ||
            string.IsNullOrWhiteSpace(definition.Name))
        {
            throw new InvalidDataException("A theme requires an ID and name.");
        }

        CssParser parser = new();
        // Each value is checked by parsing "color:<value>" as a CSS declaration. If the parser
        // drops the value, the property comes back empty and the colour is rejected.
        foreach ((string name, string value) in definition.Colours ?? FrozenDictionary<string, string>.Empty)
        {
            if (!Theme.IsSafeName(name) || !Theme.IsSafeValue(value) ||
                string.IsNullOrEmpty(parser.ParseDeclaration($"color:{value}")
                    ?.GetPropertyValue("color")))
            {
                throw new InvalidDataException($"Invalid theme colour '{name}'.");
            }
        }

        ThemeFontDefinition? fonts = null;
        if (definition.Fonts is { } definedFonts)
        {
            ThemeFonts set = new ThemeFonts(
                    definedFonts.Faces ?? Array.Empty<ThemeFontFace>(),
                    definedFonts.Defaults,
                    definedFonts.Sections,
                    definedFonts.Entries)
                .Validate();
            // Parts that were absent in the input stay null, even though ThemeFonts was given an
            // empty faces array.
            fonts = new ThemeFontDefinition(
                definedFonts.Faces is null ? null : set.Faces,
                set.Defaults,
                definedFonts.Sections is null ? null : set.Sections,
                definedFonts.Entries is null ? null : set.Entries);
        }

        // Colours are copied into a frozen dictionary that uses ordinal key comparison.
        return definition with
        {
            Colours = definition.Colours?.ToFrozenDictionary(StringComparer.Ordinal),
            Fonts = fonts,
            Brand = definition.Brand?.Validate(),
            Chrome = definition.Chrome?.Validate()
        };
    }
}
