/*
 * Answers per-codepoint queries from static tables: a two-stage block table yields a 16-bit value,
 * and a binary search over range pairs tests emoji presentation.
 */
namespace TeltaLia.Unicode;

/// <summary>
/// Internal accessor for vendored compact tables.
/// </summary>
internal static partial class Unicode18Data
{
    private static readonly uint[] EmojiPresentationRanges;
    private static readonly ushort[] Blocks;
    private static readonly ushort[] Values;

    internal static ushort Get(uint codepoint)
    {
        // Codepoints past the Unicode maximum get 0 instead of indexing past the tables.
        if (codepoint > 0x10FFFFu) return 0;
        // Blocks maps the high bits to a block number that selects 256 entries of Values, indexed
        // by the low byte; 0x1F600 reads Blocks[0x1F6].
        return Values[(Blocks[(int)(codepoint >> 8)] << 8) | (int)(codepoint & 0xFFu)];
    }

    internal static bool IsEmojiPresentation(uint codepoint)
    {
        var low = 0;
        // The table holds inclusive start/end pairs that must be sorted and non-overlapping; an
        // empty table gives high = -1 and returns false.
        var high = (EmojiPresentationRanges.Length / 2) - 1;
        while (low <= high)
        {
            var middle = low + ((high - low) >> 1);
            if (codepoint < EmojiPresentationRanges[middle * 2])
            {
                high = middle - 1;
            }
            else if (codepoint > EmojiPresentationRanges[(middle * 2) + 1])
            {
                low = middle + 1;
            }
            else
            {
                return true;
            }
        }
        return false;
    }
}
