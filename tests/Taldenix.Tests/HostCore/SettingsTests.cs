/*
 * Exercises JsonSettingsProvider under a temporary home. PrepareDefinitionsAsync registers a
 * plugin's definitions, and its Values are read per context, edited in memory with Set, and
 * written only by SaveAsync. The tests check that user and project values reach the settings file
 * and that a project view layers project values over user values. They also check that subscribers
 * hear each saved key, that structured items are edited by hash, and that a user-scoped value
 * saved from a project view lands in the user layer.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class SettingsTests
{
    /// <summary>
    /// Three settings with defaults: theme is user-only, rounds may be set per user and per
    /// project, and rules is a structured setting that starts as an empty object.
    /// </summary>
    private static readonly PluginSettingsDefinition Definition = new("demo.plugin", "Demo",
    [
        new SettingDefinition("theme", SettingValueType.String, SettingScope.User, JsonSerializer.SerializeToElement("light"), "Theme", ""),
        new SettingDefinition("rounds", SettingValueType.Integer, SettingScope.UserAndProject, JsonSerializer.SerializeToElement(10L), "Rounds", ""),
        new SettingDefinition("rules", SettingValueType.Structured, SettingScope.User, JsonSerializer.SerializeToElement(new { }), "Rules", ""),
    ]);

    [Fact]
    public async Task ValuesAreWrittenToSettingsJsonAndReadBackInLayers()
    {
        string home = Directory.CreateTempSubdirectory("taldenix-settings-").FullName;
        try
        {
            JsonSettingsProvider provider = new(new SettingsLocations(home));
            PreparedSettings prepared = await provider.PrepareDefinitionsAsync(Definition);
            List<string> seen = [];
            // Records each changed key in order, so the later assertion fixes how many
            // notifications each save raises.
            await using IChangeSubscription subscription = await prepared.Values.SubscribeAsync((change, _) => { seen.Add(change.Key); return ValueTask.CompletedTask; });

            PluginSettingValues user = await prepared.Values.GetAsync(SettingsContext.User);
            Assert.Equal("light", user.Get<string>("theme"));
            user.Set("theme", "dark");
            // Integers are set as long, matching the 10L default in the definition.
            user.Set("rounds", 20L);
            await prepared.Values.SaveAsync(user);
            Guid project = Guid.NewGuid();
            PluginSettingValues local = await prepared.Values.GetAsync(SettingsContext.ForProject(project));
            local.Set("rounds", 30L);
            await prepared.Values.SaveAsync(local);
            // Two keys from the user save and one from the project save give three entries, with
            // rounds appearing twice.
            Assert.Equal(["theme", "rounds", "rounds"], seen);

            Assert.True(File.Exists(Path.Combine(home, SettingsLocations.FileName)));
            // A second provider over the same home reads the file afresh, which shows the values
            // were persisted.
            PreparedSettings reread = await new JsonSettingsProvider(new SettingsLocations(home)).PrepareDefinitionsAsync(Definition);
            Assert.Equal("dark", (await reread.Values.GetAsync(SettingsContext.User)).Get<string>("theme"));
            Assert.Equal(20L, (await reread.Values.GetAsync(SettingsContext.User)).Get<long>("rounds"));
            PluginSettingValues layered = await reread.Values.GetAsync(SettingsContext.ForProject(project));
            // The project's 30 overrides the user's 20, while theme, which has no project scope,
            // comes from the user layer.
            Assert.Equal(30L, layered.Get<long>("rounds"));
            Assert.Equal("dark", layered.Get<string>("theme"));

            // Adds item "one" with the value "deny" to the rules setting in the user layer, with
            // no expected hash.
            StructuredChange add = new("rules", SettingsContext.User, StructuredOrigin.UserLayer, "one", JsonSerializer.SerializeToElement("deny"), null);
            Assert.Equal(StructuredChangeStatus.Changed, (await reread.Values.ChangeStructuredAsync(add)).Status);
            StructuredItem item = Assert.Single((await reread.Values.GetStructuredAsync("rules", SettingsContext.User)).Origins[0].Items);
            // A hash that does not match the stored item returns Conflict and writes nothing; the
            // item's current hash lets the change with a null value through as Changed.
            Assert.Equal(StructuredChangeStatus.Conflict, (await reread.Values.ChangeStructuredAsync(add with { ExpectedHash = "stale" })).Status);
            Assert.Equal(StructuredChangeStatus.Changed, (await reread.Values.ChangeStructuredAsync(add with { Value = null, ExpectedHash = item.Hash })).Status);

            // A definition that lists the same setting key twice is rejected with
            // ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => provider.PrepareDefinitionsAsync(
                Definition with { Settings = [Definition.Settings[0], Definition.Settings[0]] }));
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }

    /// <summary>A user-scoped setting saved from a project's view is kept in the user layer, so that view and the user's read it.</summary>
    [Fact]
    public async Task AUserSettingSavedFromAProjectViewIsReadBack()
    {
        string home = Directory.CreateTempSubdirectory("taldenix-settings-").FullName;
        try
        {
            PreparedSettings prepared = await new JsonSettingsProvider(new SettingsLocations(home)).PrepareDefinitionsAsync(Definition);
            PluginSettingValues local = await prepared.Values.GetAsync(SettingsContext.ForProject(Guid.NewGuid()));
            local.Set("theme", "dark");
            await prepared.Values.SaveAsync(local);

            // The in-memory project view keeps the saved value as well.
            Assert.Equal("dark", local.Get<string>("theme"));
            // Theme has only user scope, so the save from the project view goes to the user layer
            // and a plain user read sees it.
            Assert.Equal("dark", (await prepared.Values.GetAsync(SettingsContext.User)).Get<string>("theme"));
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }
}
