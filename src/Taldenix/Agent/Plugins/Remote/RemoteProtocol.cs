/*
 * Shared constants for the remote plugin: the three views a panel can show, the diagnostic tool
 * names, and the string values used for task states and task roles.
 */
namespace Taldenix.Agent.Plugins.Remote;

enum RemoteView { Session, Configure, Diagnostics }

static class RemoteDiagnosticTools
{
    internal const string Read = "remote_diagnostics_read";
    internal const string Logs = "remote_logs_read";
    internal const string Crash = "remote_crash_read";
}

static class RemoteTaskStates
{
    public const string Starting = "starting";
    public const string Running = "running";
    public const string Completed = "completed";
    public const string Failed = "failed";
}

static class RemoteTaskRoles
{
    public const string Destination = "destination";
    public const string Origin = "origin";
}
