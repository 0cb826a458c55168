/*
 * Pairs a tool-source log entry with its sequence number.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record ToolSourceLogLine(long Sequence, ToolSourceLogEntry Entry);
