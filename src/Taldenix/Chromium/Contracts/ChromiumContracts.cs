/*
 * Defines the events a Chromium browser reports by id, plus a memory-mapped frame file for passing
 * pixel frames. The file holds a 64-byte header followed by 32-bit pixels. The header has the
 * marker at offset 0, then width, height and stride at 4, 8 and 12. Write and TryRead coordinate
 * through a sequence counter that is odd while a write is in progress and even once it completes.
 * A reader copies only when the sequence is even and non-zero, and discards the copy if the
 * sequence changed meanwhile.
 */
using System.Runtime.InteropServices;
using System.IO.MemoryMappedFiles;

namespace Taldenix.Chromium.Contracts;

[StructLayout(LayoutKind.Sequential)]
public readonly record struct FrameRectangle(int X, int Y, int Width, int Height);

public abstract record ChromiumEvent(Guid BrowserId);
public sealed record BrowserFrame(
    Guid BrowserId,
    string FrameFile,
    long Sequence,
    int Width,
    int Height,
    FrameRectangle[] Dirty) : ChromiumEvent(BrowserId);

public sealed record BrowserAddress(Guid BrowserId, string Address) : ChromiumEvent(BrowserId);
public sealed record BrowserCursor(Guid BrowserId, string Cursor) : ChromiumEvent(BrowserId);
public sealed record BrowserStopped(Guid BrowserId, string Reason) : ChromiumEvent(BrowserId);

public sealed partial class FrameFile : IDisposable
{
    public const uint Magic = 0x4453_4246;
    public const int HeaderBytes = 64;
    private readonly MemoryMappedFile file;
    private readonly MemoryMappedViewAccessor view;
    private readonly unsafe byte* data;
    private bool disposed;

    public string Path { get; }
    public long Capacity { get; }
    public long Sequence => Volatile.Read(ref SequenceValue);

    private unsafe FrameFile(string path, long capacity, bool create)
    {
        Path = path;
        Capacity = capacity;
        var stream = new FileStream(path, create ? FileMode.CreateNew : FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        file = MemoryMappedFile.CreateFromFile(stream, null, capacity, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
        view = file.CreateViewAccessor(0, capacity);
        byte* p = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        data = p + view.PointerOffset;
        // A new file gets the marker. An opened one must already carry it, and Dispose releases
        // the acquired pointer before the throw.
        if (create) *(uint*)data = Magic;
        else if (*(uint*)data != Magic) { Dispose(); throw new InvalidDataException("The Chromium frame file has an invalid marker."); }
    }

    /// <summary>
    /// Four bytes per pixel after scaling, with each axis rounded up: 800x600 at scale 1.5 gives 64
    /// + 4*1200*900 = 4,320,064 bytes.
    /// </summary>
    public static long RequiredBytes(int width, int height, double scale) => checked(HeaderBytes + 4L * (int)Math.Ceiling(width * scale) * (int)Math.Ceiling(height * scale));
    public static FrameFile Create(string path, int width, int height, double scale) => new(path, RequiredBytes(width, height, scale), true);
    public static FrameFile Open(string path) => new(path, new FileInfo(path).Length, false);

    public unsafe long Write(ReadOnlySpan<byte> pixels, int width, int height)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var count = checked(width * height * 4);
        // A frame that does not fit returns 0 and leaves the sequence untouched, so readers keep
        // the last complete frame.
        if (HeaderBytes + (long)count > Capacity) return 0;
        ArgumentOutOfRangeException.ThrowIfLessThan(pixels.Length, count);
        // The first increment makes the sequence odd while the header and pixels are rewritten.
        // The second, returned, makes it even again.
        Interlocked.Increment(ref SequenceValue);
        *(int*)(data + 4) = width;
        *(int*)(data + 8) = height;
        *(int*)(data + 12) = width * 4;
        pixels[..count].CopyTo(new Span<byte>(data + HeaderBytes, count));
        return Interlocked.Increment(ref SequenceValue);
    }

    public unsafe bool TryRead(ref byte[] pixels, out int width, out int height, out long sequence)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        sequence = Sequence; width = height = 0;
        if (sequence == 0 || (sequence & 1) != 0) return false;
        int w = *(int*)(data + 4), h = *(int*)(data + 8), stride = *(int*)(data + 12);
        long count = 4L * w * h;
        // The header is validated before copying so that a bad header cannot point past the
        // mapping.
        if (w <= 0 || h <= 0 || stride != 4L * w || count > int.MaxValue || count > Capacity - HeaderBytes) return false;
        if (pixels.Length != count) pixels = new byte[(int)count];
        new ReadOnlySpan<byte>(data + HeaderBytes, (int)count).CopyTo(pixels);
        Thread.MemoryBarrier();
        // A changed sequence means a write overlapped the copy, so the pixels may be mixed and are
        // rejected.
        if (Sequence != sequence) return false;
        width = w; height = h; return true;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        view.SafeMemoryMappedViewHandle.ReleasePointer();
        view.Dispose();
        file.Dispose();
    }
}
