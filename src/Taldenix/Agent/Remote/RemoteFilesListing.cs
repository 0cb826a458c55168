namespace Taldenix.Agent.Remote;

/// A folder-listing request — the owner, the folder, and where to start.
public sealed record RemoteFilesList(RemoteOwner Owner, string Folder, int? Start);

/// The listing answer — the entries of the folder in view.
public sealed record RemoteFileListing(
    string Folder, string Parent, IReadOnlyList<RemoteFileEntry> Entries, int Omitted, int? Next);
