using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class BlockedActionsTests
{
    /// <summary>
    /// The security page's blocked actions (PermissionRulesPage over PersonalPermissionRules), in the
    /// desktop composition: a rule added is read back, changed in place, removed; a change against a
    /// stale hash is refused as a conflict.
    /// </summary>
    [Fact]
    public async Task Rules_are_added_changed_and_removed_in_the_user_settings()
    {
        await using var provider = DesktopStartTests.Compose();
        await provider.GetRequiredService<CoreSettings>().InitializeAsync();
        var rules = provider.GetRequiredService<PersonalPermissionRules>();
        await rules.InitializeAsync();

        await rules.ChangeAsync(null, new DenyRule(ToolEffect.Write, "*.env"), null);
        var added = Assert.Single(await rules.GetEntriesAsync());
        Assert.Equal(new DenyRule(ToolEffect.Write, "*.env"), added.Rule);

        await rules.ChangeAsync(added.Id, new DenyRule(ToolEffect.Executes, "rm *"), added.Hash);
        var changed = Assert.Single(await rules.GetEntriesAsync());
        Assert.Equal(added.Id, changed.Id);
        Assert.Equal(ToolEffect.Executes, changed.Rule.Effect);

        var stale = await rules.ChangeAsync(added.Id, null, added.Hash);
        Assert.Equal(StructuredChangeStatus.Conflict, stale.Status);
        await rules.ChangeAsync(changed.Id, null, changed.Hash);
        Assert.Empty(await rules.GetRulesAsync());
    }
}
