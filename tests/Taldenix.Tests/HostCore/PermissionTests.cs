/*
 * Checks how PermissionEvaluator.Decide turns deny rules, a permission mode, a tool effect, a
 * primary input and the writable roots into Allow, Ask or Block. A UI test clicks through the
 * sidebar's project editor in Avalonia, saves a project as Workspace, resolves the saved
 * permission into a policy and checks writes inside and outside its folder. A third test checks
 * that the build tool's widened process policy is still covered by its scope. Each test first
 * installs the platform's path rules through PathRules.Use.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Sidebar;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Taldenix.Tests.Remote;
using Taldenix.Tests.Shell;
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
            // One rule applies only to process effects with the pattern "rm -rf *". The other has
            // no effect, so "*.secret" applies to every effect.
            IReadOnlyList<DenyRule> rules = [new DenyRule(ToolEffect.Process, "rm -rf *"), new DenyRule(null, "*.secret")];
            PrimaryInput Text(string value) => new(PrimaryInputKind.Text, value);
            PrimaryInput File(string value) => new(PrimaryInputKind.File, value);
            PermissionAction Decide(PermissionMode mode, ToolEffect effect, PrimaryInput primary) =>
                PermissionEvaluator.Decide(rules, mode, effect, primary, [workspace]).Action;

            // Even FullAccess blocks a command that matches a deny pattern, while a non-matching
            // command is allowed.
            Assert.Equal(PermissionAction.Block, Decide(PermissionMode.FullAccess, ToolEffect.Process, Text("rm -rf /home")));
            Assert.Equal(PermissionAction.Allow, Decide(PermissionMode.FullAccess, ToolEffect.Process, Text("ls -la")));
            // KEY.SECRET is blocked by the lowercase "*.secret" pattern, so the test expects file
            // matching to ignore case.
            Assert.Equal(PermissionAction.Block, Decide(PermissionMode.FullAccess, ToolEffect.Read, File(Path.Combine(workspace, "KEY.SECRET"))));

            // Under ReadWrite, a write inside the workspace is allowed and a write to a file
            // outside it asks.
            Assert.Equal(PermissionAction.Allow, Decide(PermissionMode.ReadWrite, ToolEffect.Write, File(inside)));
            Assert.Equal(PermissionAction.Ask, Decide(PermissionMode.ReadWrite, ToolEffect.Write, File(outside)));
            // A command-kind input asks under ReadWrite even for a write effect, because the file
            // it touches cannot be checked against the roots.
            Assert.Equal(PermissionAction.Ask, Decide(PermissionMode.ReadWrite, ToolEffect.Write, new PrimaryInput(PrimaryInputKind.Command, "echo hi > x")));
            Assert.Equal(PermissionAction.Allow, Decide(PermissionMode.FullAccess, ToolEffect.Write, File(outside)));

            // ReadOnly blocks any write, even inside the workspace, but allows reads there.
            Assert.Equal(PermissionAction.Block, Decide(PermissionMode.ReadOnly, ToolEffect.Write, File(inside)));
            Assert.Equal(PermissionAction.Allow, Decide(PermissionMode.ReadOnly, ToolEffect.Read, File(inside)));
            // Giving readableRoots narrows reads: even under FullAccess, a read outside those
            // roots is blocked.
            Assert.Equal(PermissionAction.Block, PermissionEvaluator.Decide(rules, PermissionMode.FullAccess, ToolEffect.Read, File(outside), [workspace], readableRoots: [workspace]).Action);
        }
        finally
        {
            Directory.Delete(workspace, true);
        }
    }

    /// <summary>
    /// A project set to "Workspace" in its editor (the sidebar's Edit project) is saved in the mode the resolver
    /// resolves, and its sessions write inside the project's folder while a write outside it asks.
    /// </summary>
    [Fact]
    public Task AProjectSetToWorkspaceInItsEditorWritesInsideItsFolderOnly() => UiSession.Run(async () =>
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        // The fake UpdateProjectAsync captures the update the editor saves, so the test can
        // resolve its permission afterwards.
        ProjectUpdate? saved = null;
        await using var window = await PluginSurfaces.OpenAsync<NavigationSurface>(RemoteFake.Of<ICoreSessions>(
            ("UpdateProjectAsync", args => { saved = (ProjectUpdate)args[0]!; return Task.CompletedTask; })),
            (provider, _) => [new Taldenix.Agent.Host.Core.Plugins.SurfaceMount(), ActivatorUtilities.CreateInstance<ProjectSidebarState>(provider)]);
        var (project, _) = PluginSurfaces.Pears();
        // Publishes a navigation with one project selected, so the sidebar shows it and offers
        // Edit project.
        window.Provider.GetRequiredService<SessionsRelay>().PublishComplete(new SessionsNavigation(
            [new ProjectRoster(project, [], [], Attention.None, false)], project.Id, null, null, null), []);
        await window.SettleAsync(() => window.Shown().Contains("Orchard"));
        // Takes the first visible button that matches, skipping buttons that exist in the tree but
        // are hidden.
        Button Shown(Func<Button, bool> which) => window.Window.GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible && which(button));
        Shown(button => Avalonia.Automation.AutomationProperties.GetName(button) == "Edit project").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await window.SettleAsync(() => window.Shown().Contains("File editing"));

        // Picks the one combo box that offers a "Workspace" item among its items.
        var modes = window.Window.GetVisualDescendants().OfType<ComboBox>().Single(box => box.Items.OfType<ComboBoxItem>().Any(item => Equals(item.Content, "Workspace")));
        modes.SelectedItem = modes.Items.OfType<ComboBoxItem>().Single(item => Equals(item.Content, "Workspace"));
        // The window settles before Save is clicked, so the selection is applied before the
        // project is saved.
        await window.SettleAsync();
        Shown(button => Equals(button.Content, "Save")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await window.SettleAsync(() => saved is not null);

        // Resolves the saved FilePermission with the project's folder as its only root, the same
        // way a session would.
        var policy = ExecutionPolicyResolver.Resolve(saved!.FilePermission, [new FileRoot(project.WorkingDirectory, false)]);
        PermissionAction Write(string path) => PermissionEvaluator.Decide([], policy.Mode, ToolEffect.Write, new PrimaryInput(PrimaryInputKind.File, path), policy.WritableRoots).Action;
        Assert.Equal(PermissionAction.Allow, Write(Path.Combine(project.WorkingDirectory, "a.txt")));
        Assert.Equal(PermissionAction.Ask, Write(Path.Combine(Path.GetTempPath(), "elsewhere-" + Guid.NewGuid().ToString("N"), "b.txt")));
    });

    /// <summary>
    /// The build tool's drivers grant (ForPlugin widens a read-write scope by the drivers root) is covered by the scope it
    /// widens, so a launch under it is kept, not stopped as exceeding its scope.
    /// </summary>
    [Fact]
    public void TheBuildToolsDriversGrantStaysWithinItsScope()
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        string workspace = Directory.CreateTempSubdirectory("taldenix-scope-").FullName, drivers = Directory.CreateTempSubdirectory("taldenix-drivers-").FullName;
        // A ReadWrite scope over the workspace is the scope that ForPlugin widens.
        var scope = Taldenix.Agent.Host.Core.Agent.ExecutionPolicyResolver.Resolve(PermissionMode.ReadWrite, [new FileRoot(workspace, false)]);
        // For the build tool with a drivers path, ForPlugin adds the drivers folder to the
        // writable roots.
        var executing = Taldenix.Agent.Host.Core.Plugins.PluginProcessAccessFactory.ForPlugin(scope, "taldenix.build-tool", false, drivers);
        Assert.Contains(drivers, executing.WritableRoots);
        // Covers judges the widened policy for the build tool at session scope and finds it within
        // the original scope.
        Assert.True(Taldenix.Agent.Host.Core.Session.ExecutionPolicyDerivation.Covers(scope, HostScopeKind.Session, "taldenix.build-tool", executing, false, drivers));
    }
}
