/*
 * Two Copilot credential records, each holding a token that passes through CallerData.Required on
 * init. Their ToString overrides never print the token.
 */
using System;
using Taldenix.Inference.Common;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmCopilotCredentials
{
    public required string AccessToken
    {
        get => field;
        init => field = CallerData.Required(value);
    }

    /// <summary>
    /// The expiry is stored as given, with no check.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    public override string ToString() => "LlmCopilotCredentials { <redacted> }";
}

public sealed record LlmCopilotRuntimeConnectionCredential
{
    public required string ConnectionToken
    {
        get => field;
        init => field = CallerData.Required(value);
    }

    public override string ToString() => "LlmCopilotRuntimeConnectionCredential { <redacted> }";
}
