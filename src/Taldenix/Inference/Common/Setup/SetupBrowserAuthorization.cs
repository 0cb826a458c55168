using System;

namespace Taldenix.Inference.Common.Setup;

/// <summary>User completes a browser authorization flow and returns a callback/code.</summary>
public sealed record SetupBrowserAuthorization(
    Uri AuthorizationUri,
    SetupTextField Callback,
    SetupActionDescriptor Continue,
    SetupActionDescriptor Cancel,
    DateTimeOffset? ExpiresAt = null) : SetupInteraction;
