/*
 * Declares two immutable positional records, compared by value, carrying credit and model details;
 * nullable members may hold null.
 */
namespace Taldenix.SessionControl.Plugin;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

internal sealed record WorkerCreditResult(
    string Id,
    string DisplayName,
    decimal? Remaining,
    string Unit,
    bool? HasCredits,
    bool? IsUnlimited,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Record equality compares ReasoningLevels by reference, not by its contents.
/// </summary>
internal sealed record WorkerModelResult(
    string ModelId,
    string DisplayName,
    long? MaxContextTokens,
    IReadOnlyList<string> ReasoningLevels);
