/*
 * Immutable positional records with value equality that carry remote plugin actions, their results
 * and profile contents; an act can nest a removal.
 */
using System;

namespace Taldenix.Agent.Remote;

/// <summary>
/// Fallback is nullable, so an unset value stays distinct from an explicit false.
/// </summary>
public sealed record RemotePluginAct(
    string Action,
    string PluginId,
    RemoteCandidateSelection Selection,
    RemoteCandidate Candidate,
    bool? Fallback,
    RemotePluginRemoval Removal,
    string RoleId);
public sealed record RemotePluginRemoval(
    RemoteCandidate Candidate,
    string Replacement,
    RemoteCandidate ReplacementCandidate,
    bool DeleteData);
/// <summary>
/// OperationId is nullable, so a switch result can carry no identifier.
/// </summary>
public sealed record RemotePluginSwitched(Guid? OperationId);
public sealed record RemotePluginImported(
    RemoteCandidate Candidate,
    string InstalledSource,
    string Problem);
public sealed record RemoteProfileEntry(
    string Kind,
    string Id,
    bool RequestedEnabled,
    RemoteCandidateSelection Selection);
public sealed record RemoteProfileRole(
    string RoleId,
    string PluginId,
    RemoteCandidateSelection Provider);
