/*
 * Runs the Memory plugin end to end against a real search service process. The test installs that
 * service over a legacy store and imports memory into it. It then binds the plugin to fakes that
 * hand it a connector, record what it exports and collect the tool handlers it publishes. After
 * OnLoad and Start, the exported sources administration adds and removes a folder source and
 * checks the processing settings. The published file_search, grep, memory and context_search
 * handlers are polled until the index reflects each change. The plugin is stopped before the
 * service.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Memory;
using Taldenix.Agent.Sdk;
using Taldenix.LocalServices;
using Taldenix.Memory.Contracts;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Tests.LocalServices;
using Taldenix.Tests.Remote;
using Taldenix.Tests.Search;
using Xunit;

namespace Taldenix.Tests.Plugins;

/// <summary>The Memory plugin over the search service program, connected as the session store's "memory.search" hands it out.</summary>
public sealed class MemoryTests
{
    /// <summary>
    /// A folder added through the exported memory sources document is indexed: file_search finds and reads its file, grep
    /// finds it by pattern, an OCR language that is not installed is refused, and once the source is removed (a change the
    /// document announces) it is found no more; a memory saved with the memory tool is found by context_search for the
    /// signed-in account.
    /// </summary>
    [Fact]
    public async Task MemorySourcesAndToolsRunOverTheSearchService()
    {
        // Returns without running when the helper reports the test was run unprivileged under this
        // name.
        if (await ServiceScope.RanUnprivilegedAsync(nameof(MemorySourcesAndToolsRunOverTheSearchService))) return;
        using var scope = new ServiceScope();
        // The returned folders are reused to connect and to stop the service; the arguments feed
        // the import run.
        var (folders, arguments) = await SearchServiceProgramTests.InstallOverLegacyStoreAsync(scope);
        // The import must exit with code zero; its output is the failure message otherwise.
        var imported = await SearchServiceProgramTests.RunAsync(Path.Combine(SearchServiceProgramTests.ImportFolder, "memory-import"), arguments);
        Assert.True(imported.Exit == 0, imported.Output);
        var notes = Directory.CreateDirectory(Path.Combine(scope.Root, "notes")).FullName;
        await File.WriteAllTextAsync(Path.Combine(notes, "harvest-plan.txt"), "The orchard picks apples after the first frost.");

        Dictionary<string, object> exported = [];
        Dictionary<string, IAgentToolHandler> tools = [];
        // The session store hands the connector out once its store is open; until then the service refuses calls.
        var connector = RemoteFake.Of<ISearchServiceConnector>(("ConnectAsync", _ => OpenedAsync()));
        async Task<SearchClient> OpenedAsync()
        {
            // CreateIfMissing is false so connecting only reaches the folders the install made.
            // Calls are retried every 100 ms while they throw ServiceProtocolException, about 30 s
            // in all; on the 301st failure the exception escapes to the plugin.
            var client = await SearchClientRuntime.ConnectAsync(new SearchServiceProgramTests.SearchPackagePlatform(), folders with { CreateIfMissing = false }, default);
            for (var wait = 0; ; wait++)
                try { await client.ListAsync(); return client; }
                catch (ServiceProtocolException) when (wait < 300) { await Task.Delay(100); }
        }
        // The fakes answer every Import with the same connector, record each Export under its
        // name, and collect every published tool by id, with a later publication overwriting an
        // earlier one.
        var plugin = new MemoryPlugin();
        plugin.Bind(RemoteJobsTests.PluginContextOf(
            RemoteFake.Of<IPluginServices>(("get_Logging", _ => NullLoggerFactory.Instance), ("Import", _ => connector),
                ("Export", args => { exported[(string)args[0]!] = args[1]!; return null; })),
            RemoteFake.Of<IPluginToolRegistry>(("RegisterSourceAsync", _ => ValueTask.FromResult(RemoteFake.Of<IPluginToolSourceRegistration>(("PublishAsync", args =>
            {
                foreach (var tool in ((ToolSourceSnapshot)args[0]!).Tools) tools[tool.Definition.Id] = tool.Handler;
                return ValueTask.CompletedTask;
            }))))),
            RemoteFake.Of<ITaldenixAccount>(("RequireAsync", _ => ValueTask.FromResult(new TaldenixAccountIdentity("https://broker.test", "account-1"))))));
        await plugin.OnLoad(CancellationToken.None);
        await plugin.Start(CancellationToken.None);
        var sources = Assert.IsAssignableFrom<IMemorySourcesAdministration>(exported[MemoryPlugin.SourcesExport]);
        // A fresh conversation owner and ids; the other members are left null.
        var run = new AgentToolExecutionContext(new ConversationOwner(Guid.NewGuid()), Guid.NewGuid(), "call", Guid.NewGuid(), null, null!, null!, null!, null!) { OperationPolicy = null! };
        // Polls a tool up to 300 times, 100 ms apart, until its single text result contains the
        // expected text. The last text is returned even if it never matched, so the caller's
        // assert shows it. Every attempt must succeed.
        async Task<string> FindAsync(string tool, string json, string expected)
        {
            string text = "";
            for (var wait = 0; wait < 300 && !text.Contains(expected); wait++)
            {
                if (wait > 0) await Task.Delay(100);
                var result = await tools[tool].ExecuteAsync(JsonElement.Parse(json), run, CancellationToken.None);
                Assert.False(result.Failed, result.StructuredContent?.GetRawText());
                text = Assert.IsType<ToolTextContent>(Assert.Single(result.Content)).Text;
            }
            return text;
        }

        var draft = await sources.AddDraftAsync(CancellationToken.None);
        // The save uses the draft's revision; the listing then shows the source under its name and
        // no longer as a draft.
        var revision = await sources.SaveAsync(new MemorySourceEdit(draft.SourceId, draft.Revision, "Notes", notes, new([], []), new([], [])), CancellationToken.None);
        Assert.Contains(await sources.ListAsync(CancellationToken.None), view => view.Snapshot.Registration is { Name: "Notes", Draft: false });
        var found = await FindAsync("file_search", """{"operation":"search","query":"frost","mode":"exactText"}""", "harvest-plan.txt");
        // The reference is the rest of the one line starting with "Reference: ". It is spliced
        // unquoted into the read request, so it must already be a JSON value.
        var reference = found.Split('\n').Single(line => line.StartsWith("Reference: "))["Reference: ".Length..];
        var read = await tools["file_search"].ExecuteAsync(JsonElement.Parse($$"""{"operation":"read","contentReference":{{reference}}}"""), run, CancellationToken.None);
        Assert.Contains("after the first frost", Assert.IsType<ToolTextContent>(Assert.Single(read.Content)).Text);
        Assert.Contains("harvest-plan.txt", await FindAsync("grep", """{"searchPattern":"apples? after","mode":"regex"}""", "harvest-plan.txt"));

        // The processing document keeps only OCR languages that are installed.
        var processing = await sources.ReadProcessingAsync(CancellationToken.None);
        Assert.Contains(processing.Engines, engine => engine.Kind == ProcessingEngineKind.TextRecognition);
        // Saving an unknown language against the current configuration revision must throw.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => sources.SaveLanguagesAsync(processing.Configuration.Revision, ["xx"], [], CancellationToken.None));
        Assert.Contains("installed OCR language", refused.Message);

        // A removed source announces the change and its file is no longer found.
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using (await sources.SubscribeAsync(_ => { changed.TrySetResult(); return ValueTask.CompletedTask; }, CancellationToken.None))
        {
            await sources.RemoveAsync(new SourceRemoval(revision.SourceId, revision.Revision), CancellationToken.None);
            // Waits up to 30 s for the notification; leaving the block then disposes the
            // subscription.
            await changed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        Assert.DoesNotContain(await sources.ListAsync(CancellationToken.None), view => view.Snapshot.Registration.SourceId == revision.SourceId);
        // The index may lag the removal, so the search is polled until it reports no matches.
        Assert.StartsWith("0 indexed matches", await FindAsync("file_search", """{"operation":"search","query":"frost","mode":"exactText"}""", "0 indexed matches"));

        var saved = await tools["memory"].ExecuteAsync(JsonElement.Parse("""{"operation":"save","title":"Oolong","text":"Oolong steeps at ninety degrees."}"""), run, CancellationToken.None);
        Assert.False(saved.Failed, saved.StructuredContent?.GetRawText());
        Assert.Contains("Oolong", await FindAsync("context_search", """{"operation":"search","query":"ninety","mode":"exactText"}""", "Oolong"));
        await plugin.Stop(CancellationToken.None);
        // Stops the service through the same folders, without model files and without creating
        // anything.
        await SearchClientRuntime.StopServiceAsync(folders with { CreateIfMissing = false, ModelFiles = null });
    }
}
