using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Common.Media;

/// <summary>User, principal, project, conversation, or other service-supplied owning scope.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record InferenceResourceScope([property: JsonRequired] string Owner, [property: JsonRequired] string Identity);

/// <summary>Safe resource failure details. Raw endpoints and provider payloads are not exposed.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record InferenceResourceFailure([property: JsonRequired] InferenceFailureCode Code, string? ProviderCode, [property: JsonRequired] string Message, InferenceResourceOperationFailure? Resource = null);
