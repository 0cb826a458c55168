/*
 * Defines two immutable records with value equality for the session layer; each holds only the
 * values passed to its constructor, and the refusal text may be null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.Core.Diagnostics;
using Taldenix.Agent.Host.Core.Permissions;
using Microsoft.Extensions.Logging.Abstractions;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Session;
public sealed record WorkerCommandAuthority(string PluginId, ConversationCommandSource Source);
public sealed record ClearPreview(IReadOnlyList<string> Lines, string? Refusal);
