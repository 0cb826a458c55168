/*
 * Declares immutable positional records for build runs: what a run was admitted with, a run's
 * summary with its JSON data, and artifact listings with removal outcomes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Media;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.BuildTool.Contracts;

namespace Taldenix.Agent.Plugins.BuildTool;

/// <summary>
/// Captures who asked for a run, through which source, when it was admitted, and the workspace,
/// recipe and timeout it runs with.
/// </summary>
internal sealed record BuildRunAdmission(ConversationOwner Owner,
                                         ConversationCommandSource Caller,
                                         DateTimeOffset AdmittedAt,
                                         string Workspace,
                                         BuildRunRecipe Recipe,
                                         int TimeoutMs);

/// <summary>
/// EndedAt is nullable, so a summary can exist without an end time.
/// </summary>
internal sealed record BuildRunSummary(Guid RunId,
                                       string State,
                                       DateTimeOffset? EndedAt,
                                       JsonObject RunData);

/// <summary>
/// Pairs the removal outcome with a non-nullable reason string.
/// </summary>
internal sealed record ArtifactRemoval(bool Removed,
                                      string Reason);

internal sealed record RunArtifact(string ArtifactId,
                                   long SizeBytes,
                                   bool Removable,
                                   string? Reason,
                                   DateTimeOffset? EndedAt);

/// <summary>
/// Total and Bytes are stored apart from Items, so nothing here ties them to the item count or
/// summed sizes.
/// </summary>
internal sealed record RunArtifacts(IReadOnlyList<RunArtifact> Items,
                                    int Total,
                                    long Bytes);
