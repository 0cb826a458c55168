using System.Collections.Generic;
using System.Text.Json;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Represents the outcome and submitted values for a form prompt.
/// </summary>
public sealed record FormResult(FormOutcome Outcome, IReadOnlyDictionary<string, JsonElement>? Values = null);
