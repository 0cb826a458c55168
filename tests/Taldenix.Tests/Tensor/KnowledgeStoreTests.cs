/*
 * Creates a knowledge store in a temporary directory, imports a plain-text and a markdown document
 * into one collection, and checks that a keyword search ranks the matching chunk first. It then
 * imports an image the extractor cannot read, deletes the markdown document and confirms that
 * searches no longer return it.
 */
using System.Text;
using TensorSharp.Knowledge;
using Xunit;

namespace Taldenix.Tests.Tensor;

public sealed class KnowledgeStoreTests
{
    [Fact]
    public async Task IndexesTextFilesAndFindsTheMatchingChunk()
    {
        string root = Directory.CreateTempSubdirectory("taldenix-knowledge-").FullName;
        try
        {
            // The using scope ends inside the try block, so the store is disposed before the
            // finally block deletes its directory.
            using var store = new KnowledgeStore(root, new BuiltInKnowledgeExtractor());
            KnowledgeCollection collection = await store.CreateCollectionAsync("notes");
            await store.ImportAsync(collection.Id, "birds.txt", new MemoryStream(Encoding.UTF8.GetBytes("The heron waits in shallow water for fish.")), "text/plain");
            KnowledgeDocument other = await store.ImportAsync(collection.Id, "cars.md", new MemoryStream(Encoding.UTF8.GetBytes("# Engines\nA diesel engine compresses air before injecting fuel.")), "text/markdown");
            Assert.Equal(KnowledgeDocumentStatus.Ready, other.Status);

            // Only cars.md contains either query word, which is why it is expected as the first
            // hit.
            var hits = await store.SearchAsync("diesel fuel", new KnowledgeSearchOptions { CollectionIds = [collection.Id] });
            Assert.Equal("cars.md", hits[0].FileName);
            Assert.Contains("diesel", hits[0].Text);

            // An unreadable format is kept as metadata only, and a deleted document is no longer found.
            KnowledgeDocument image = await store.ImportAsync(collection.Id, "photo.png", new MemoryStream([1, 2, 3]), "image/png");
            Assert.Equal(KnowledgeDocumentStatus.MetadataOnly, image.Status);
            Assert.True(await store.DeleteDocumentAsync(collection.Id, other.Id));
            hits = await store.SearchAsync("diesel", new KnowledgeSearchOptions { CollectionIds = [collection.Id] });
            Assert.DoesNotContain(hits, h => h.FileName == "cars.md");
        }
        finally { Directory.Delete(root, true); }
    }
}
