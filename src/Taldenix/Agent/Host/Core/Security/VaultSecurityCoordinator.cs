/*
 * Declares a service that measures and deletes leftover vault copies, plus an enum for the three
 * results of storing a key.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Hosting;
using Taldenix.Agent.Sdk;
using Taldenix.Encryption;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Security;

public interface IVaultLeftoverCopies
{
    /// <summary>
    /// Returns a named tuple: Files as an int count and Bytes as a long.
    /// </summary>
    Task<(int Files, long Bytes)> MeasureAsync(CancellationToken cancellationToken);

    Task DeleteAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Stored, Unchanged and Conflict are 0, 1 and 2, so default(StoreKeyResult) is Stored.
/// </summary>
public enum StoreKeyResult
{
    Stored,
    Unchanged,
    Conflict,
}
