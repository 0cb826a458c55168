/*
 * Reads the architecture slice table of a Mach-O image from its first bytes: a thin magic read
 * little-endian gives one slice at offset 0, a fat magic read big-endian gives a count followed by
 * fixed-size entries, and anything else gives an empty list.
 */
using System.Buffers.Binary;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

internal static partial class MachOImage
{
    /// <summary>The architecture slices of a thin or universal image; an unknown magic gives none.</summary>
    private static IReadOnlyList<Slice> ReadSlices(FileStream stream)
    {
        Span<byte> header = stackalloc byte[12];
        ReadAt(stream, 0, header);
        var little = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (little is ThinMagic32 or ThinMagic64)
            return [new Slice(BinaryPrimitives.ReadInt32LittleEndian(header[4..]), BinaryPrimitives.ReadInt32LittleEndian(header[8..]), 0)];
        var magic = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (magic is not (FatMagic32 or FatMagic64)) return [];
        var count = BinaryPrimitives.ReadUInt32BigEndian(header[4..]);
        // The count is capped before the list is sized, so a damaged header cannot request a huge
        // allocation.
        if (count > MaximumSlices) throw new InvalidDataException($"declares {count} slices.");
        var entrySize = magic == FatMagic64 ? 32 : 20;
        Span<byte> entry = stackalloc byte[entrySize];
        var slices = new List<Slice>((int)count);
        for (var index = 0; index < count; index++)
        {
            // Entries follow the 8-byte fat header; with 20-byte entries, index 2 is read at 8 + 2
            // * 20 = 48. A 64-bit offset above long.MaxValue throws OverflowException in the
            // checked conversion.
            ReadAt(stream, 8 + index * entrySize, entry);
            var offset = magic == FatMagic64
                ? checked((long)BinaryPrimitives.ReadUInt64BigEndian(entry[8..]))
                : BinaryPrimitives.ReadUInt32BigEndian(entry[8..]);
            slices.Add(new Slice(BinaryPrimitives.ReadInt32BigEndian(entry), BinaryPrimitives.ReadInt32BigEndian(entry[4..]), offset));
        }
        return slices;
    }
}
