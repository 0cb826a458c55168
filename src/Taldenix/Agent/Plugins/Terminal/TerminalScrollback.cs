/*
 * Keeps the most recent bytes of terminal output in a fixed-size ring buffer and drops the oldest
 * bytes as new ones arrive. ToArray returns the kept bytes oldest first. When anything was
 * dropped, it trims leading UTF-8 continuation bytes so the result starts on a character boundary.
 */
using ArgumentOutOfRangeException = System.ArgumentOutOfRangeException;
using Convert = System.Convert;
using Math = System.Math;

namespace Taldenix.Agent.Plugins.Terminal;

internal sealed class TerminalScrollback
{
    private readonly byte[] buffer;
    /// <summary>
    /// start is the index of the oldest byte and count is the number of bytes kept; truncated
    /// records that earlier bytes were lost.
    /// </summary>
    private int start, count;
    private bool truncated;

    public TerminalScrollback(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        this.buffer = new byte[capacity];
    }

    public int Capacity => this.buffer.Length;
    public int Count => this.count;

    public void Append(ReadOnlySpan<byte> data)
    {
        var capacity = this.buffer.Length;
        // Data at least as long as the buffer replaces it outright with its last capacity bytes.
        // With capacity 4, six bytes keep the last four and set truncated, while exactly four
        // bytes into an empty buffer do not.
        if (data.Length >= capacity)
        {
            this.truncated |= this.count > 0 || data.Length > capacity;
            var overflow = capacity;
            data[^overflow..].CopyTo(this.buffer);
            this.start = 0;
            this.count = capacity;
            return;
        }
        // Example: capacity 8, start 2 and count 5 give end 7. Appending 4 bytes writes one at
        // index 7 and three at 0 to 2, which overwrites one old byte, so start moves to 3 and
        // count stays 8.
        var end = (this.start + this.count) % capacity;
        var first = Math.Min(data.Length, capacity - end);
        data[..first].CopyTo(this.buffer.AsSpan(end));
        data[first..].CopyTo(this.buffer);
        var overwritten = this.count + data.Length - capacity;
        if (overwritten > 0)
        {
            this.start = (this.start + overwritten) % capacity;
            this.count = capacity;
            this.truncated = true;
        }
        else { this.count += data.Length; }
    }

    public byte[] ToArray()
    {
        var capacity = this.buffer.Length;
        // Never produce a replacement-character split during replay.
        var skip = 0;
        if (this.truncated)
        {
            // A byte of the form 10xxxxxx continues a character. At most three are skipped, since
            // a UTF-8 character has at most four bytes.
            while (skip < Math.Min(3, this.count) && (this.buffer[(this.start + skip) % capacity] & 0b1100_0000) == 0b1000_0000) { skip++; }
        }
        var length = this.count - skip;
        var first = (this.start + skip) % capacity;
        var bytes = new byte[length];
        // Copies from first to the end of the buffer, then any remainder from index 0. With start
        // 3, skip 2 and count 8, that is bytes 5 to 7 and then 0 to 2.
        var part = Math.Min(length, capacity - first);
        this.buffer.AsSpan(first, part).CopyTo(bytes);
        this.buffer.AsSpan(0, length - part).CopyTo(bytes.AsSpan(part));
        return bytes;
    }
}
