using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Search.Contracts;

namespace Taldenix.Memory.Contracts;

/// <summary>
/// The suite's documents: the live sources with per-source extraction coverage, the single
/// extension-language catalogue, and the global processing configuration.
/// </summary>
public interface IMemorySourcesAdministration
{
    /// <summary>
    /// Lists the current sources, each paired with its extraction coverage; the returned snapshot
    /// carries the identity and revision a later save must quote.
    /// </summary>
    Task<IReadOnlyList<MemorySourceView>> ListAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Registers a callback for source changes; the callback receives a cancellation token and is
    /// awaited as a ValueTask. Disposing the returned handle asynchronously ends the subscription.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken);

    /// <summary>Creates a draft source (a new identity); returns its revision.</summary>
    Task<SourceRevision> AddDraftAsync(CancellationToken cancellationToken);

    /// <summary>Saves a source's own details at the expected revision.</summary>
    Task<SourceRevision> SaveAsync(MemorySourceEdit edit, CancellationToken cancellationToken);

    /// <summary>Removes a source.</summary>
    Task RemoveAsync(SourceRemoval removal, CancellationToken cancellationToken);

    /// <summary>The global processing configuration and engine availability.</summary>
    Task<MemoryProcessingView> ReadProcessingAsync(CancellationToken cancellationToken);

    /// <summary>The extension-language catalogue.</summary>
    Task<IReadOnlyList<string>> ListLanguagesAsync(CancellationToken cancellationToken);

    /// <summary>Saves language additions/removals at the expected configuration revision.</summary>
    Task<ProcessingConfiguration> SaveLanguagesAsync(
        long expectedRevision,
        IReadOnlyList<string> add,
        IReadOnlyList<string> remove,
        CancellationToken cancellationToken);

    /// <summary>Manual step-up/step-down or retry on an extraction engine.</summary>
    Task<ProcessingEngineStatus> ActOnEngineAsync(
        ProcessingEngineKind kind,
        string action,
        CancellationToken cancellationToken);
}

/// <summary>A source as the document shows it: identity and revision for saving, plus the extraction coverage.</summary>
public sealed record MemorySourceView(SourceSnapshot Snapshot, IReadOnlyList<string> Coverage);

/// <summary>The source document's fields.</summary>
public sealed record MemorySourceEdit(
    Guid SourceId,
    long ExpectedRevision,
    string Name,
    string RootPath,
    SourceExclusions Exclusions,
    SourceExclusions RemoveExclusions);

/// <summary>The Processing document's view: configuration plus engine availability.</summary>
public sealed record MemoryProcessingView(
    ProcessingConfiguration Configuration,
    IReadOnlyList<ProcessingEngineStatus> Engines);
