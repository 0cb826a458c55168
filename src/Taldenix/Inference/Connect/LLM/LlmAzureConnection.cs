/*
 * Declares the JSON-bound Azure OpenAI configuration records. JsonUnmappedMemberHandling.Disallow
 * makes deserialization fail on any JSON property that has no matching member. The Entra record
 * runs the same checks in its constructor and in each init accessor, so values set through the
 * constructor, an object initializer or a `with` expression are validated alike. The ToString
 * overrides return fixed text, so logging a configuration prints none of its values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>Endpoint and credential selection for an Azure OpenAI-compatible deployment.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAzureConfiguration
{
    public LlmAzureApiMode ApiMode { get; init; }
    public LlmAzureAuthenticationMode AuthenticationMode { get; init; }
    /// <summary>
    /// DeploymentId defaults to an empty string, while ModelProfileId, ApiVersion and Entra stay
    /// null when they are not set.
    /// </summary>
    public string DeploymentId { get; init; } = string.Empty;
    public string ModelProfileId { get; init; }
    public string ApiVersion { get; init; }
    public LlmAzureEntraConfiguration Entra { get; init; }
    public override string ToString() => "LlmAzureConfiguration { <configuration> }";
}

/// <summary>Non-secret Entra selection metadata used to acquire Azure Cognitive Services tokens.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAzureEntraConfiguration
{
    public LlmAzureEntraConfiguration(
        LlmAzureCloud Cloud, LlmAzureTokenAudience Audience, LlmAzureIdentitySelection Identity) =>
        (this.Cloud, this.Audience, this.Identity) = (
            RuntimeAuthData.Defined(Cloud), RuntimeAuthData.Defined(Audience), CallerData.Required(Identity));

    /// <summary>
    /// JsonRequired makes deserialization fail when the property is absent, so a missing Cloud
    /// never silently becomes the enum's default value.
    /// </summary>
    [JsonRequired]
    public LlmAzureCloud Cloud { get => field; init => field = RuntimeAuthData.Defined(value); }

    [JsonRequired]
    public LlmAzureTokenAudience Audience { get => field; init => field = RuntimeAuthData.Defined(value); }

    [JsonRequired]
    public LlmAzureIdentitySelection Identity { get => field; init => field = CallerData.Required(value); }
    public override string ToString() => "LlmAzureEntraConfiguration { <configuration> }";

    /// <summary>
    /// A record declared without a parameter list gets no generated Deconstruct, so this method is
    /// what enables `var (cloud, audience, identity) = entra;`.
    /// </summary>
    public void Deconstruct(out LlmAzureCloud Cloud, out LlmAzureTokenAudience Audience, out LlmAzureIdentitySelection Identity) =>
        (Cloud, Audience, Identity) = (this.Cloud, this.Audience, this.Identity);
}
