/*
 * Holds Copilot connection settings whose init accessors pass each incoming value through a
 * CallerData or RuntimeAuthData helper before storing it. These checks therefore run during object
 * initialization and deserialization alike. Unknown JSON members are rejected.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common;

namespace Taldenix.Inference.Connect.LLM;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmCopilotConfiguration
{
    public required LlmAgentRuntimeProfile Profile
    {
        get => field;
        init => field = CallerData.Required(value);
    }

    public LlmCopilotEndpointMode EndpointMode
    {
        get => field;
        init => field = RuntimeAuthData.Defined(value);
    }

    /// <summary>
    /// State is the only setting stored without passing through a helper.
    /// </summary>
    public LlmAgentRuntimeStateConfiguration? State { get; init; }

    public required LlmCopilotAuthenticationConfiguration Authentication
    {
        get => field;
        init => field = CallerData.Required(value);
    }

    public string? RequiredSdkVersion
    {
        get => field;
        init => field = CallerData.OptionalId(value);
    }

    /// <summary>
    /// Returns fixed text so that no setting values appear.
    /// </summary>
    public override string ToString() => "LlmCopilotConfiguration { <configuration> }";
}
