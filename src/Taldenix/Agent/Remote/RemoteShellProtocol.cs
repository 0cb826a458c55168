/*
 * Positional records describing remote host status, an update request, a begin/chunk/end push of
 * data and progress text; their properties are init-only, so values are set through the
 * constructors.
 */
using System;
using System.Text.Json;
namespace Taldenix.Agent.Remote;
public sealed record RemoteFileLink(string Name, string Path, string Kind);
public sealed record RemoteHostStatus(
    string Version,
    string Build,
    string OperatingSystem,
    RemoteHostUpdateState? Update);
public sealed record RemoteHostUpdateState(
    string UpdateId,
    string State,
    string? Version,
    string? Reason,
    string? LogPath);
public sealed record RemoteHostUpdate(
    string UpdateId,
    Guid ProjectId);
public sealed record RemoteHostPushBegin(
    string UpdateId,
    Guid ProjectId,
    long Length,
    string Build,
    string OperatingSystem);
/// <summary>
/// Data is a byte array, so its contents can still be changed even though the record's properties
/// are init-only.
/// </summary>
public sealed record RemoteHostPushChunk(
    string UpdateId,
    int Index,
    byte[] Data);
public sealed record RemoteHostPushEnd(
    string UpdateId,
    string Sha256);
public sealed record RemoteHostProgress(
    string UpdateId,
    string Stage,
    string Text);
