namespace Taldenix.Chromium.Contracts;

public sealed partial class FrameFile
{
    /// <summary>
    /// The frame sequence in this process: odd while a write is under way, even once it is done.
    /// </summary>
    private long SequenceValue;
}
