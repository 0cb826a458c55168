/*
 * Defines how Copilot authentication settings are read from JSON. System.Text.Json reads the
 * "type" property to choose one of two sealed variants, "explicit-github-token" or
 * "runtime-account". The base record and each variant reject any JSON members they do not map.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LlmCopilotExplicitGitHubToken), "explicit-github-token")]
[JsonDerivedType(typeof(LlmCopilotRuntimeAccount), "runtime-account")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public abstract record LlmCopilotAuthenticationConfiguration
{
    /// <summary>
    /// The private protected constructor allows derived records only within this assembly, so the
    /// registered variants stay the full set.
    /// </summary>
    private protected LlmCopilotAuthenticationConfiguration()
    {
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmCopilotExplicitGitHubToken : LlmCopilotAuthenticationConfiguration
{
    /// <summary>
    /// Returns fixed text, never the record's values.
    /// </summary>
    public override string ToString() => "LlmCopilotExplicitGitHubToken { <configuration> }";
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmCopilotRuntimeAccount : LlmCopilotAuthenticationConfiguration
{
    public override string ToString() => "LlmCopilotRuntimeAccount { <configuration> }";
}
