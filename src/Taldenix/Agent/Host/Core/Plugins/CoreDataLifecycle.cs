/*
 * Declares the exceptions raised when core data export, backup or format handling fails, along
 * with an immutable record that describes one store export made during a host upgrade.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Data.Sqlite;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class CoreDataExportException : InvalidOperationException
{
    /// <summary>
    /// Keeps the candidate whose export failed, so a handler can identify it without parsing the
    /// message.
    /// </summary>
    public CoreDataExportException(CandidateKey candidate, string message)
        : base(message) => Candidate = candidate;

    public CandidateKey Candidate { get; }
}

public sealed class CoreDataBackupException(string message) : IOException(message);

public sealed class CoreDataFormatException(string message) : InvalidOperationException(message);

internal sealed record CoreHostStoreExport(
    Guid HostUpgradeId,
    string RoleId,
    CandidateKey From,
    string Format,
    int FormatVersion,
    CoreDataStoreState Source,
    string ExportAsset,
    string? Sha256,
    long? Length,
    CoreHostStoreExportState State);
