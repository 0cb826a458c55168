using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Inference;
using Taldenix.Agent.Plugins.Memory.Sessions;
using Taldenix.Agent.Sdk;
using Taldenix.LocalServices;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Tests.LocalServices;
using Taldenix.Tests.Search;
using Xunit;

namespace Taldenix.Tests.SessionStore;

/// <summary>The Memory session store (029) and its plugin.</summary>
public sealed class MemorySessionStoreTests
{
    /// <summary>
    /// Before a Memory store is prepared for a candidate, the writer the store recorded is checked: a commit by the
    /// candidate under the service build that now reads the structure, or by the previous version, passes; the candidate
    /// under another service build is a writer mismatch, a commit naming another store is a store mismatch, and an image
    /// that could not be read, with no commit, is refused.
    /// </summary>
    [Fact]
    public void OpeningAcceptsOnlyTheRecordedWriter()
    {
        var store = new MemorySessionStore((_, _, _) => throw new InvalidOperationException(), Guid.NewGuid(),
            new SessionAccountScope("https://broker.test", "account-1"), _ => throw new InvalidOperationException(),
            TimeProvider.System, null!);
        var candidate = new CoreStoreVersion("taldenix.memory.sessions", "1.0.0.0", "candidate");
        var previous = new CoreStoreVersion("taldenix.memory.sessions", "0.9.0.0", "previous");
        var context = new CoreStoreOpeningContext(Guid.NewGuid(), candidate, null!, previous, null, false);
        var storeId = Guid.NewGuid();
        SearchStoreEvidence Observed(CoreStoreVersion writer, string build = "build-1", Guid? observedStore = null) => new(
            SearchStoreImageKind.Known, context.OperationId, observedStore ?? storeId, "image",
            new SearchStoreOpenReceipt(Guid.NewGuid(), Guid.NewGuid(), storeId, writer.PluginId, writer.Version,
                writer.PackageFingerprint, build, true),
            new SearchStoreSchemaEvidence("postgresql", "build-1", [], [], "1"), null, null, null);

        MemorySessionStorePlugin.ValidateObservedWriter(store, context, Observed(candidate));
        MemorySessionStorePlugin.ValidateObservedWriter(store, context, Observed(previous, "build-0"));
        Assert.Equal(CoreStoreEvidenceKind.WriterReceiptMismatch, Assert.Throws<CoreStoreOpeningException>(() =>
            MemorySessionStorePlugin.ValidateObservedWriter(store, context, Observed(candidate, "build-0"))).Evidence.Kind);
        Assert.Equal("StoreMismatch", Assert.Throws<CoreStoreOpeningException>(() =>
            MemorySessionStorePlugin.ValidateObservedWriter(store, context, Observed(candidate, observedStore: Guid.NewGuid()))).Evidence.ErrorCode);
        Assert.Throws<CoreStoreOpeningException>(() => MemorySessionStorePlugin.ValidateObservedWriter(store, context,
            new SearchStoreEvidence(SearchStoreImageKind.Unknown, context.OperationId, null, null, null, null, "StoreInUse", null, null)));
    }

    /// <summary>
    /// The store as its plugin creates it (the plugin's constructor arguments: the connect and stop of the search
    /// service, the signed-in account, the payload codec), over the search service program memory-import installed:
    /// it opens the account's store, and a project and a session written read back.
    /// </summary>
    [Fact]
    public async Task ASessionWrittenThroughTheServiceReadsBack()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(ASessionWrittenThroughTheServiceReadsBack))) return;
        using var scope = new ServiceScope();
        var (folders, arguments) = await SearchServiceProgramTests.InstallOverLegacyStoreAsync(scope);
        var imported = await SearchServiceProgramTests.RunAsync(Path.Combine(SearchServiceProgramTests.ImportFolder, "memory-import"), arguments);
        Assert.True(imported.Exit == 0, imported.Output);
        // The service reopens its committed store before it serves; until then it refuses calls.
        async Task<SearchClient> ConnectAsync(CancellationToken token)
        {
            var client = await SearchClientRuntime.ConnectAsync(new SearchServiceProgramTests.SearchPackagePlatform(), folders with { CreateIfMissing = false }, token);
            for (var wait = 0; ; wait++)
                try { await client.ListAsync(); return client; }
                catch (ServiceProtocolException) when (wait < 1200) { await Task.Delay(100, token); }
        }
        var account = new BrokerAccountView(new Uri("https://broker.test/"), BrokerAccountStatus.Approved, "account-1");
        await using var store = new MemorySessionStore(ConnectAsync,
            token => SearchClientRuntime.StopServiceAsync(folders with { CreateIfMissing = false, ModelFiles = null }, token),
            _ => Task.FromResult(account), new InferencePayloadCodec(), TimeProvider.System, _ => ValueTask.FromResult(scope.Root));

        await store.InitializeAsync();
        var project = await store.CreateProjectAsync(scope.Root, "Orchard");
        var session = await store.CreateSessionAsync(project.Id, "Harvest plan");
        var read = Assert.IsType<StoredSession>(await store.ReadSessionAsync(session.Id));
        Assert.Equal(("Harvest plan", project.Id), (read.Title, read.ProjectId));
        Assert.Contains(await store.ListAllSessionsAsync(), item => item.Id == session.Id);
    }
}
