using System.Text.Json;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// A carrier for a polymorphic value whose discriminator this SDK version does not know: it keeps
/// the discriminator and the whole JSON so the value can be written back unchanged.
/// </summary>
public interface IUnrecognizedJson<TSelf> where TSelf : IUnrecognizedJson<TSelf>
{
    /// <summary>The wire discriminator.</summary>
    string Type { get; }

    /// <summary>The verbatim JSON of the value.</summary>
    JsonElement Content { get; }

    /// <summary>Builds the carrier from a discriminator and its element.</summary>
    static abstract TSelf Create(string type, JsonElement content);
}

/// <summary>A converter that keeps unknown polymorphic values as their unrecognized carrier.</summary>
public interface IOpenPolymorphicConverter
{
    /// <summary>The polymorphic base type.</summary>
    Type Base { get; }

    /// <summary>The carrier type for unknown discriminators.</summary>
    Type Unrecognized { get; }
}
