/*
 * Builds a minimal GGUF-style byte image in memory and checks that GgufHeader parses it, both from
 * a temporary file read through the artifact and metadata readers and directly from a stream. The
 * image holds a version, two metadata entries and one tensor directory entry, followed by zero
 * bytes. The second test corrupts the leading magic, or inflates the tensor count, to confirm that
 * the reader rejects both.
 */
using System.Text;
using Taldenix.Inference.Tensor.Common;
using TensorSharp.Runtime;
using Xunit;

namespace Taldenix.Tests.Tensor;

public sealed class GgufHeaderTests
{
    private static byte[] TinyGguf(ulong tensorCount = 1)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory, Encoding.UTF8, leaveOpen: true);
        // Each string is written as a ulong UTF-8 byte count followed by those bytes, so the
        // prefix counts bytes rather than characters.
        void Text(string value) { writer.Write((ulong)Encoding.UTF8.GetByteCount(value)); writer.Write(Encoding.UTF8.GetBytes(value)); }
        writer.Write(0x46554747u);
        writer.Write(3u);
        writer.Write(tensorCount);
        // Two metadata entries, matching the architecture and block-count pairs written next.
        writer.Write(2UL);
        Text("general.architecture"); writer.Write((uint)GgufValueType.String); Text("qwen3");
        Text("qwen3.block_count"); writer.Write((uint)GgufValueType.UInt32); writer.Write(2u);
        // The tensor entry is its name, a dimension count of two, dimensions 8 and 4, the F32 type
        // code and a data offset of zero.
        Text("token_embd.weight"); writer.Write(2u); writer.Write(8UL); writer.Write(4UL); writer.Write((uint)GgmlTensorType.F32); writer.Write(0UL);
        // Flushing keeps everything written through the writer ahead of the raw bytes appended
        // directly to the stream below.
        writer.Flush();
        memory.Write(new byte[128]);
        return memory.ToArray();
    }

    [Fact]
    public async Task ReadsMetadataAndTensorDirectoryThroughTheArtifactReader()
    {
        string path = Path.Combine(Path.GetTempPath(), $"taldenix-{Guid.NewGuid():N}.gguf");
        byte[] bytes = TinyGguf();
        File.WriteAllBytes(path, bytes);
        try
        {
            var artifact = new TensorSourceArtifact("model.gguf", bytes.Length, null,
                new TensorArtifactProvenance(new Uri("file:///"), null, null, "model.gguf", null), new Uri(path));
            GgufHeader header = await new TensorMetadataReader(new TensorArtifactReader())
                .ReadAsync(artifact, stream => GgufHeader.Read(stream));

            Assert.Equal(3u, header.Version);
            Assert.Equal("qwen3", header.Values["general.architecture"]);
            Assert.Equal(2u, header.Values["qwen3.block_count"]);
            GgufTensorInfo tensor = header.Tensors["token_embd.weight"];
            Assert.Equal(new ulong[] { 8, 4 }, tensor.Shape);
            Assert.Equal(GgmlTensorType.F32, tensor.Type);
            Assert.Equal(0, header.DataOffset % 32);
            Assert.Equal(bytes.Length, header.FileLength);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void RefusesWrongMagicAndCountsBeyondTheBound()
    {
        byte[] bytes = TinyGguf();
        bytes[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => GgufHeader.Read(new MemoryStream(bytes)));
        // A tensor count no header of this size could hold fails before anything is allocated.
        Assert.Throws<InvalidDataException>(() => GgufHeader.Read(new MemoryStream(TinyGguf(tensorCount: ulong.MaxValue / 2)), maximumBytes: 4096));
    }
}
