namespace Taldenix.Agent.Remote;

/// <summary>A folder to browse.</summary>
/// <param name="Path">The folder to show.</param>
public sealed record RemoteFoldersList(string Path);

/// <summary>The folders one level under a path.</summary>
/// <param name="Path">The folder shown.</param>
/// <param name="Parent">The folder above it; empty at the top.</param>
/// <param name="Folders">The folders themselves.</param>
/// <param name="Omitted">How many were left out of the listing.</param>
public sealed record RemoteFolders(string Path, string Parent,
    System.Collections.Generic.IReadOnlyList<RemoteFolder> Folders, int Omitted)
{
    /// <summary>How many folders one listing names.</summary>
    public const int MaxFolders = 1000;
}

/// <summary>One folder in a browsed listing.</summary>
/// <param name="Name">The folder's last segment.</param>
/// <param name="Path">The folder itself.</param>
public sealed record RemoteFolder(string Name, string Path);
