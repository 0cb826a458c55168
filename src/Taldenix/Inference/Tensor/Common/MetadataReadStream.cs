namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// A read-only view of a metadata stream that allows at most a fixed number of bytes to be read,
/// so a header parser cannot be made to read or allocate past its bound. The inner stream stays
/// open when this view is disposed.
/// </summary>
internal sealed class MetadataReadStream(Stream inner, int maximumBytes) : Stream
{
    private readonly long _start = inner.CanSeek ? inner.Position : 0;
    private long _consumed;

    /// <summary>Bytes still allowed.</summary>
    public long Remaining => maximumBytes - _consumed;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => inner.Length;

    /// <summary>The position in the inner stream, counted from where reading began.</summary>
    public override long Position
    {
        get => _start + _consumed;
        set => throw new NotSupportedException();
    }

    /// <summary>Fails unless <paramref name="count"/> elements of at least <paramref name="bytesEach"/> bytes each still fit in the bound.</summary>
    public static void RequireElements(BinaryReader reader, ulong count, int bytesEach)
    {
        var stream = (MetadataReadStream)reader.BaseStream;
        if (count > (ulong)Math.Max(0, stream.Remaining) / (ulong)bytesEach)
            throw new InvalidDataException("The metadata declares more entries than its inspection bound allows.");
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count > Remaining)
        {
            if (Remaining <= 0) throw new InvalidDataException("The metadata exceeds its inspection bound.");
            count = (int)Remaining;
        }
        var read = inner.Read(buffer, offset, count);
        _consumed += read;
        return read;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
