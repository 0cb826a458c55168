/*
 * Immutable records describe remote folder listings, where a file comes from, how to open it and
 * which viewer shows it; records compare by value.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Taldenix.Agent.Sdk;

namespace Taldenix.FileViewer.Contracts;

public sealed record RemoteFileEntry(string Name, string Path, bool Folder, long? Length);

public sealed record RemoteFileListing(string Folder, string? Parent, IReadOnlyList<RemoteFileEntry> Entries, int Omitted, int? Next);

/// <summary>
/// Both origin kinds pass the project id to this base; the conversation kind also carries its
/// owner.
/// </summary>
public abstract record FileOrigin(Guid ProjectId);
public sealed record ConversationFileOrigin(Guid ProjectId, ConversationOwner Owner) : FileOrigin(ProjectId);
public sealed record ProjectFileOrigin(Guid ProjectId) : FileOrigin(ProjectId);

public sealed record FileOpenRequest(FileOrigin Origin, string Path, int? Line = null, FileViewMode Mode = FileViewMode.Default, int? Page = null);

public sealed record FileIdentity(FileOrigin Origin, string? Workspace, string Path, string DisplayPath);

public sealed record ViewerDescriptor(string Id, string DisplayName);
