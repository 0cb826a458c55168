using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The key an inference call's token usage is accounted under: one caller
/// feature — a plugin family id or the host's reserved consumer — one
/// connection and one resolved chat model.
/// </summary>
public sealed record InferenceUsageKey(
    string FeatureId,
    string ConnectionId,
    string ModelId);
