namespace Taldenix.Agent.Sdk;

/// <summary>A host-owned, immutable observation of a watched file.</summary>
public sealed record FileWatchSnapshot( Guid Id
                                      , long Revision
                                      , string Path
                                      , FileWatchState State
                                      , bool RequiresRescan
                                      , string? Diagnostic = null
                                      )
{
}

/// <summary>An event reported by an application-owned file watch.</summary>
public sealed record FileWatchChanged( FileWatchSnapshot Snapshot
                                     , FileChangeKind Kind
                                     , string? Path = null
                                     , string? OldPath = null
                                     )
{
}
