/*
 * Declares immutable work item records that all carry a source Guid and differ by their extra
 * payload fields; as records, two items with equal fields compare equal.
 */
namespace Taldenix.Search.Service.Sources;

/// <summary>
/// Abstract, so every instance is one of the derived records, and SourceId is always present.
/// </summary>
internal abstract record SourceWorkItem(Guid SourceId);

internal sealed record ConfigureWork(Guid SourceId) : SourceWorkItem(SourceId);

internal sealed record WatchProblemWork(Guid SourceId, string Reason) : SourceWorkItem(SourceId);

internal sealed record RootWork(Guid SourceId) : SourceWorkItem(SourceId);

internal sealed record DirectoryWork(Guid SourceId, string Directory) : SourceWorkItem(SourceId);

internal sealed record RepositoryWork(Guid SourceId, string CheckoutRoot) : SourceWorkItem(SourceId);

internal sealed record ViewWork(Guid SourceId, Guid WorktreeId, bool List) : SourceWorkItem(SourceId);

internal sealed record FileWork(Guid SourceId, string Locator) : SourceWorkItem(SourceId);

internal sealed record WorktreeFileWork(Guid SourceId, Guid WorktreeId, string RelativePath) : SourceWorkItem(SourceId);
