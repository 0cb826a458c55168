using System;

namespace Taldenix.Inference.Common.Setup;

/// <summary>User completes a code-based device authorization flow.</summary>
public sealed record SetupDeviceAuthorization(
    Uri VerificationUri,
    string UserCode,
    DateTimeOffset? ExpiresAt,
    SetupActionDescriptor Continue,
    SetupActionDescriptor Cancel) : SetupInteraction;
