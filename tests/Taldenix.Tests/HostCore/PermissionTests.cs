using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class PermissionTests
{
    [Fact]
    public void RulesAndModesDecideAllowAskOrBlock()
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        string workspace = Directory.CreateTempSubdirectory("taldenix-perm-").FullName;
        try
        {
            string inside = Path.Combine(workspace, "a.txt");
            string outside = Path.Combine(Path.GetTempPath(), "elsewhere-" + Guid.NewGuid().ToString("N"), "b.txt");
            IReadOnlyList<DenyRule> rules = [new DenyRule(ToolEffect.Process, "rm -rf *"), new DenyRule(null, "*.secret")];
            PrimaryInput Text(string value) => new(PrimaryInputKind.Text, value);
            PrimaryInput File(string value) => new(PrimaryInputKind.File, value);
            PermissionAction Decide(PermissionMode mode, ToolEffect effect, PrimaryInput primary) =>
                PermissionEvaluator.Decide(rules, mode, effect, primary, [workspace]).Action;

            Assert.Equal(PermissionAction.Block, Decide(PermissionMode.FullAccess, ToolEffect.Process, Text("rm -rf /home")));
            Assert.Equal(PermissionAction.Allow, Decide(PermissionMode.FullAccess, ToolEffect.Process, Text("ls -la")));
            Assert.Equal(PermissionAction.Block, Decide(PermissionMode.FullAccess, ToolEffect.Read, File(Path.Combine(workspace, "KEY.SECRET"))));

            Assert.Equal(PermissionAction.Allow, Decide(PermissionMode.WorkspaceWrite, ToolEffect.Write, File(inside)));
            Assert.Equal(PermissionAction.Ask, Decide(PermissionMode.WorkspaceWrite, ToolEffect.Write, File(outside)));
            Assert.Equal(PermissionAction.Ask, Decide(PermissionMode.WorkspaceWrite, ToolEffect.Write, new PrimaryInput(PrimaryInputKind.Command, "echo hi > x")));
            Assert.Equal(PermissionAction.Allow, Decide(PermissionMode.FullAccess, ToolEffect.Write, File(outside)));

            Assert.Equal(PermissionAction.Block, Decide(PermissionMode.ReadOnly, ToolEffect.Write, File(inside)));
            Assert.Equal(PermissionAction.Allow, Decide(PermissionMode.ReadOnly, ToolEffect.Read, File(inside)));
            Assert.Equal(PermissionAction.Block, PermissionEvaluator.Decide(rules, PermissionMode.FullAccess, ToolEffect.Read, File(outside), [workspace], readableRoots: [workspace]).Action);
        }
        finally
        {
            Directory.Delete(workspace, true);
        }
    }

    /// <summary>
    /// The build tool's drivers grant (ForPlugin widens a read-write scope by the drivers root) is covered by the scope it
    /// widens, so a launch under it is kept, not stopped as exceeding its scope.
    /// </summary>
    [Fact]
    public void TheBuildToolsDriversGrantStaysWithinItsScope()
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        string workspace = Directory.CreateTempSubdirectory("taldenix-scope-").FullName, drivers = Directory.CreateTempSubdirectory("taldenix-drivers-").FullName;
        var scope = Taldenix.Agent.Host.Core.Agent.ExecutionPolicyResolver.Resolve(PermissionMode.ReadWrite, [new FileRoot(workspace, false)]);
        var executing = Taldenix.Agent.Host.Core.Plugins.PluginProcessAccessFactory.ForPlugin(scope, "taldenix.build-tool", false, drivers);
        Assert.Contains(drivers, executing.WritableRoots);
        Assert.True(Taldenix.Agent.Host.Core.Session.ExecutionPolicyDerivation.Covers(scope, HostScopeKind.Session, "taldenix.build-tool", executing, false, drivers));
    }
}
