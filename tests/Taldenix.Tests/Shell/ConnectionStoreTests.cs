/*
 * Checks that ConnectionStore keeps connections in one encrypted credentials file. Each test
 * writes through one store and reads through a fresh store over the same file and key. Each store
 * is opened with a list of known provider ids. Connections of a provider missing from that list
 * are left out of ReadAsync, come back from ReadUnknownAsync, survive saves and removals made by
 * the narrower store, and make a create under their id conflict.
 */
using System.Security.Cryptography;
using SecureStore;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Encryption;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;
using Xunit;

namespace Taldenix.Tests.Shell;

public sealed class ConnectionStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("connections").FullName;
    /// <summary>
    /// A random 32-byte key per test instance, shared by every store that test opens, so a reopened
    /// store can decrypt what an earlier one wrote.
    /// </summary>
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Each call builds a new credential store over the same file; providers lists the provider ids
    /// the store treats as known.
    /// </summary>
    private ConnectionStore Open(params string[] providers) =>
        new(new EncryptedFileCredentialStore(new AesGcmSecretProtector(key), Path.Combine(folder, "credentials.bin")), providers);

    /// <summary>
    /// Only id and provider vary; the remaining fields are fixed, so a read can be compared against
    /// them.
    /// </summary>
    private static StoredConnection Connection(string id, string provider) => new()
    {
        Id = id,
        DisplayName = "Connection " + id,
        ProviderId = provider,
        Transport = LlmTransport.OpenAiCompatibleChat,
        Endpoint = "http://localhost:11434/v1",
        Version = "1",
    };

    [Fact]
    public async Task An_added_connection_is_read_back_by_a_later_store()
    {
        using (var store = Open("openai"))
            await store.SetAsync(Connection("a", "openai"));

        using var reopened = Open("openai");
        var read = Assert.Single(await reopened.ReadAsync());
        Assert.Equal(("a", "Connection a", "http://localhost:11434/v1", LlmTransport.OpenAiCompatibleChat),
            (read.Id, read.DisplayName, read.Endpoint, read.Transport));
    }

    [Fact]
    public async Task A_connection_of_a_provider_this_build_lacks_is_kept_through_later_saves()
    {
        using (var store = Open("openai", "grok"))
            await store.SetAsync(Connection("g", "grok"));

        // Both the save and the removal of an id that does not exist go through a store unaware of
        // grok; the grok entry must still be there afterwards.
        using var narrower = Open("openai");
        await narrower.SetAsync(Connection("a", "openai"));
        await narrower.RemoveAsync("missing");

        Assert.Equal("a", Assert.Single(await narrower.ReadAsync()).Id);
        var unknown = Assert.Single(await narrower.ReadUnknownAsync());
        Assert.Equal(("g", "grok"), (unknown.Id, unknown.ProviderId));
        using var wider = Open("openai", "grok");
        // Order() makes the comparison independent of the order entries are stored in.
        Assert.Equal(["a", "g"], (await wider.ReadAsync()).Select(connection => connection.Id).Order());
    }

    [Fact]
    public async Task Creating_a_connection_under_the_id_of_an_unreadable_entry_conflicts_and_keeps_it()
    {
        using (var store = Open("openai", "grok"))
            await store.SetAsync(Connection("g", "grok"));

        using var narrower = Open("openai");
        using var source = new FileLlmConnectionSource(narrower,
            new EncryptedFileCredentialStore(new AesGcmSecretProtector(key), Path.Combine(folder, "credentials.bin")));
        using var engine = System.Text.Json.JsonDocument.Parse("{}");
        // A create under id g, which this store holds only as an unknown entry.
        var result = await source.CommitEngineAsync(new(SetupChangeIntent.Create, "g", null), "Engine", "llama",
            new TensorEngineRecord(engine.RootElement, engine.RootElement));

        Assert.Equal(SetupCommitState.Conflict, result.State);
        var unknown = Assert.Single(await narrower.ReadUnknownAsync());
        Assert.Equal(("g", "grok"), (unknown.Id, unknown.ProviderId));
    }

    /// <summary>
    /// Removes the folder, credentials file included, after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);
}
