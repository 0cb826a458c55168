using Taldenix.Agent.Plugins.Memory.Sessions;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts;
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
}
