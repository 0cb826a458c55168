/*
 * Record describing a data handoff, where the export stream is opened lazily through a cancellable
 * async delegate rather than held.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Sdk;

public sealed record CoreDataHandoff(
    Guid OperationId,
    string Format,
    int FormatVersion,
    CoreDataStoreState Source,
    bool Returning,
    Func<CancellationToken, ValueTask<Stream>> OpenExportAsync);
