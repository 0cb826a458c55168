/*
 * Immutable entry pairing a prompt with its identifier, owning feature's id and name, and creation
 * time.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugin;

public sealed record QueuedPrompt(
    Guid Id,
    string FeatureId,
    string FeatureName,
    Prompt Prompt,
    DateTimeOffset Created);
