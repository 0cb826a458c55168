/*
 * Result of starting a queued edit: a status and, optionally, the edit's identifier.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugin;

public sealed record QueuedEditStart(QueuedEditStatus Status, Guid? EditId);
