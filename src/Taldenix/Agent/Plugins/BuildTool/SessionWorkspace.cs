/*
 * Holds a session's file scope and workspaces; Default is the first workspace, or Root when there
 * are none.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed record SessionWorkspace(
    IFileScope Scope,
    string Root,
    IReadOnlyList<string> Workspaces)
{
    public string Default => Workspaces.Count > 0 ? Workspaces[0] : Root;
}
