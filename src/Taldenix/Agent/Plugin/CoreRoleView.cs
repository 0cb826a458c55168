using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

/// <summary>A read-only projection of one typed core role.</summary>
public sealed record CoreRoleView(string RoleId, bool Required, string Choice, CandidateKey Selected, CandidateKey BundledDefault, CandidateKey Running, string RunningReason, IReadOnlyList<CoreRoleCandidateView> Candidates, CoreRoleSwitchView LastSwitch);

/// <summary>One candidate shown for a role.</summary>
public sealed record CoreRoleCandidateView(CandidateKey Candidate, string DisplayName, bool IsBundledDefault, bool IsUserInstalled, bool FailedLastStart, bool Fallback, IReadOnlyList<string> OtherRoles, string Description);

/// <summary>The last switch operation of a role, with its phase and diagnostic.</summary>
public sealed record CoreRoleSwitchView(Guid OperationId, CandidateKey Requested, string Phase, string Diagnostic);

/// <summary>A user-installed plugin location and the problem found with it.</summary>
public sealed record PluginImportView(CandidateKey Candidate, string InstalledSource, string Problem);

/// <summary>One entry in a profile plugin-bundle manifest.</summary>
public sealed record PluginProfileEntry(string Kind, string Id, bool RequestedEnabled, CandidateSelection Selection);
