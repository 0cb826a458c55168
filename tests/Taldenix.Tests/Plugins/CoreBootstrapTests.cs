/*
 * Two tests build the desktop program's own service composition under a fresh temporary home. Each
 * prepares the application lifetime, then asks the core bootstrap supervisor to start chosen core
 * roles from the bundled defaults their policies name, and every await is capped at 60 seconds.
 * The first test starts git, themes and tools as one call, with themes listed as optional, and
 * checks that the cohort reports ready. The second test starts only core git. It then reads a
 * newly made repository through a read-only execution policy, a run's process set and a file
 * scope, and checks the branch and an untracked file.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Platform;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class CoreBootstrapTests
{
    /// <summary>
    /// The desktop program's own composition (its persisted state under the test's home) prepares, then its core bootstrap starts
    /// the bundled git, themes and tools packages from plugins/ as one cohort: each loads, initializes and becomes ready.
    /// (Navigation and conversation wait for the shell to mount their views; management, sessions and inference are not built.)
    /// </summary>
    [Fact]
    public Task The_core_bootstrap_starts_the_bundled_core_packages() => UiSession.Run(async () =>
    {
        // The temporary home gives each run its own sessions, dev-state, data and persisted-state
        // folders, so repeated runs share nothing.
        var home = Directory.CreateTempSubdirectory("core-bootstrap-").FullName;
        var platform = PlatformComposition.CreateDesktopPlatform(AppContext.BaseDirectory);
        platform.PrepareProcess();
        var services = new ServiceCollection();
        // The test's output folder is passed as the program's base directory, so the bundled
        // packages come from the build output's plugins folder.
        Program.ConfigureServices(services, Path.Combine(home, "sessions"), Path.Combine(home, ".agent-ds"), platform,
            new PlatformPaths(Path.Combine(home, "data"), AppContext.BaseDirectory, home), headless: true, isolatedTestRun: true);
        // With Microsoft.Extensions.DependencyInjection the last registration of a service type is
        // the one GetRequiredService returns, so persisted state goes under home/state whatever
        // ConfigureServices registered.
        services.AddSingleton<IPersist>(new OsUserPersist(Path.Combine(home, "state")));
        // Disposing the provider at the end also disposes the async-disposable singletons it
        // created, including the lifetime and the started plugins.
        await using var provider = services.BuildServiceProvider();
        // The lifetime is prepared before the bootstrap runs, as the program does it; WaitAsync
        // throws a TimeoutException after 60 s instead of hanging the test.
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));

        var policies = provider.GetRequiredService<CoreRolePolicies>();
        // Each candidate pairs a role name with the bundled default that the role's policy names.
        var requested = new[] { "core.git", "core.themes", "core.tools" }
            .Select(role => new CoreRoleCandidate(role, policies.Get(role).BundledDefault!)).ToImmutableArray();
        var result = await provider.GetRequiredService<CoreBootstrapSupervisor>().StartAsync(provider.GetRequiredService<PluginGenerationFactory>(),
            requested, new CoreStartupContext(0) { OptionalRoles = ["core.themes"] }).WaitAsync(TimeSpan.FromSeconds(60));
        // Each failure's code and message are joined with "; " so that a result that is not ready
        // shows why in the test output.
        Assert.True(result.Ready, string.Join("; ", result.Failures.Select(failure => failure.Code + ": " + failure.Message)));
    });

    /// <summary>
    /// Core git from the program's bootstrap on Linux: its capability probe, then a repository read bound to a read-only
    /// run, each git command inside the platform's command sandbox at the read-only level.
    /// </summary>
    [Fact]
    public Task Core_git_reads_a_repository_at_the_read_only_level() => UiSession.Run(async () =>
    {
        var home = Directory.CreateTempSubdirectory("core-git-").FullName;
        string repository = Path.Combine(home, "repository");
        // The repository is initialized on branch main, and an empty first commit with inline user
        // settings gives it a HEAD without any global git configuration; exit codes are not
        // checked.
        foreach (var arguments in new[] { "init -q -b main repository", "-C repository -c user.name=t -c user.email=t@localhost commit -q --allow-empty -m first" })
            Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = home })!.WaitForExit();
        // new.txt is left uncommitted so that the status read below must report it as untracked.
        File.WriteAllText(Path.Combine(repository, "new.txt"), "new");
        var platform = PlatformComposition.CreateDesktopPlatform(AppContext.BaseDirectory);
        platform.PrepareProcess();
        var services = new ServiceCollection();
        Program.ConfigureServices(services, Path.Combine(home, "sessions"), Path.Combine(home, ".agent-ds"), platform,
            new PlatformPaths(Path.Combine(home, "data"), AppContext.BaseDirectory, home), headless: true, isolatedTestRun: true);
        services.AddSingleton<IPersist>(new OsUserPersist(Path.Combine(home, "state")));
        await using var provider = services.BuildServiceProvider();
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        // Only core.git is requested here, with no optional roles.
        var result = await provider.GetRequiredService<CoreBootstrapSupervisor>().StartAsync(provider.GetRequiredService<PluginGenerationFactory>(),
            [new CoreRoleCandidate("core.git", provider.GetRequiredService<CoreRolePolicies>().Get("core.git").BundledDefault!)],
            new CoreStartupContext(0)).WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(result.Ready, string.Join("; ", result.Failures.Select(failure => failure.Code + ": " + failure.Message)));

        var git = provider.GetRequiredService<ICoreGit>();
        var capabilities = await git.GetCapabilitiesAsync();
        // The capability probe's Diagnostic becomes the assertion message when git is reported
        // unavailable.
        Assert.True(capabilities.IsAvailable, capabilities.Diagnostic);
        // As the session manager reads an owner's repositories: a read-only run's processes and file scope.
        var policy = ExecutionPolicyResolver.Resolve(PermissionMode.ReadOnly, [new FileRoot(repository, false)]);
        var owner = new ConversationOwner(Guid.NewGuid());
        // The same session-scoped target, keyed by the owner's id, goes to the process set, to
        // Bind and to InspectAsync.
        var target = new HostScopeTarget(HostScopeKind.Session, owner.Id);
        await using var processes = new AgentRunProcesses(provider.GetRequiredService<ICommandSandboxProvider>(), owner, target, Guid.NewGuid(),
            policy, [], TimeSpan.FromSeconds(5));
        var files = provider.GetRequiredService<IFileScopeFactory>().Create(
            () => new FileScopeSnapshot(repository, PermissionMode.ReadOnly, [new FileRoot(repository, false)]), _ => Task.FromResult(policy));
        // Bind ties git to this run's processes and file scope, and the inspection is capped at 30
        // s.
        var snapshot = await git.Bind(processes, files, target).InspectAsync(target, repository).WaitAsync(TimeSpan.FromSeconds(30));
        // The branch ref is refs/heads/main because the repository was initialized with -b main.
        Assert.Equal("refs/heads/main", snapshot.BranchRef);
        Assert.Contains(snapshot.Status, entry => entry.Path == "new.txt" && entry.IsUntracked);
    });
}
