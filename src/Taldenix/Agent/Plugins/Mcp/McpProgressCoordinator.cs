/*
 * Declares McpLog, an asynchronous callback taking a log level, text and cancellation token.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

internal delegate Task McpLog(ToolSourceLogLevel level, string text, CancellationToken cancellationToken);
