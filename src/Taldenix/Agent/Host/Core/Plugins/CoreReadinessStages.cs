using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Visible startup work is judged only when all of its prerequisite stages are reconciled.</summary>
internal static class CoreReadinessStages
{
    /// <summary>
    /// The highest stage among the roles; an empty list yields 0.
    /// </summary>
    internal static int Of(IEnumerable<string> roleIds) => roleIds.Select(Of).DefaultIfEmpty(0).Max();
    /// <summary>
    /// Sessions are stage 1, navigation and conversation stage 2, every other role 0.
    /// </summary>
    private static int Of(string roleId) => roleId switch { SessionsRole.Id => 1, NavigationRole.Id or ConversationRole.Id => 2, _ => 0 };
}

internal sealed record CoreUpgradeAdmissionPlan(
    ImmutableArray<CoreRoleCandidate> Effective,
    PluginTransitionScope Scope,
    PluginGenerationRevision Revision);

internal sealed record CoreUpgradeAdmissionResult(
    CoreUpgradeOperation Operation,
    CoreUpgradeAdmissionPlan Plan);
