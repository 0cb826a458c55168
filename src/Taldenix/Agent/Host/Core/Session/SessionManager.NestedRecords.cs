using System.Text.Json;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Host-owned lifecycle/execution boundary for one configured session.
/// </summary>
public sealed partial class SessionManager : IDisposable
{
    /// <summary>Tool executor callback.</summary>
    public sealed record ToolCallRequest(string FnId, string? Arguments);

    /// <summary>Tool completion callback.</summary>
    public readonly record struct NativeExecutionResult(
        object? Value,
        int? SystemProcessId = null);

    /// <summary>
    /// Carries either a native execution result or an error message. Value stays null when nothing
    /// was produced, so a null Value does not by itself mean the call failed.
    /// </summary>
    public readonly record struct ToolCallResult(
        NativeExecutionResult? Value,
        string? Error)
    {
        /// <summary>
        /// Normalizes an untyped value. A null stays null, a boxed NativeExecutionResult is
        /// unwrapped as it is rather than nested, and any other object is wrapped with no process
        /// id. For example, passing a string "ok" gives a NativeExecutionResult with Value "ok" and
        /// SystemProcessId null.
        /// </summary>
        public ToolCallResult(object? Value, string? Error) : this(
            Value is null
                ? null
                : Value as NativeExecutionResult? ?? new NativeExecutionResult(Value),
            Error)
        {
        }
    }

    /// <summary>Session roster action wrapper.</summary>
    public sealed record SessionRosterAction(
        Action Invoke,
        IReadOnlyList<SessionUpdate.SessionUpdateEntry> SessionUpdates);

    /// <summary>Named context-management trigger diagnostic.</summary>
    public sealed record NamedTriggerDiagnostic(
        SessionLocation Location,
        string? Project,
        string Agent,
        AgentSessionConfiguration? Configuration,
        AgentSessionConfiguration EffectiveConfiguration);

    /// <summary>Fresh command execution request.</summary>
    public sealed record ResourceCommandRequest(
        string Command,
        int? TimeoutMs,
        AgentCommandKind CommandKind,
        SessionLocation Location);

    /// <summary>View of the current session roster.</summary>
    public sealed record SessionRosterView(
        Taldenix.Agent.Plugin.SdkPluginLoader.RegisteredPluginSessionDescriptor[] PluginSessionDescriptors,
        ConfigData.ConfigFile.PluginInfo[] LoadedPlugins,
        SessionsNavigation? Navigation,
        Project[] Projects);

    /// <summary>
    /// Arguments sent from one manager to another: the session to move and the remaining stay-behind descendants.
    /// </summary>
    public sealed record DelegateOwnershipTransfer(
        AgentSessionInstance AgentSession,
        AgentSessionInstance[] Children);

    /// <summary>Provider-instance selection preview.</summary>
    public sealed record ProviderInstanceSelection(
        ProviderConfigData Provider,
        string BindingSource,
        string? LocalIntentKey);

    /// <summary>Application shutdown preparation record.</summary>
    public sealed record ShutdownPreparation(
        Task Task,
        IReadOnlyList<SessionUpdate.SessionUpdateEntry> SessionUpdates);
}
