namespace Taldenix.Chromium.Contracts;

public sealed partial class FrameFile
{
    /// <summary>
    /// The frame sequence, kept in the shared header after the stride (bytes 16 to 23) so the
    /// writer's process and the reader's see one value: odd while a write is under way, even once
    /// it is done, 0 before the first frame.
    /// </summary>
    private unsafe ref long SequenceValue => ref *(long*)(data + 16);
}
