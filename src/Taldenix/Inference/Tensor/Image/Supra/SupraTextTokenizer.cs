/*
 * Wraps a SentencePiece model read from a file and turns prompts into ids for the text encoder.
 * Output is truncated so that, with the end-of-sentence id appended, it never exceeds
 * MaximumLength.
 */
using Microsoft.ML.Tokenizers;

namespace Taldenix.Inference.Tensor.Image.Supra;
internal sealed class SupraTextTokenizer
{
    public const int MaximumLength = 128;
    public const int EndOfSentenceId = 1;

    private readonly SentencePieceTokenizer _tokenizer;

    private SupraTextTokenizer(SentencePieceTokenizer tokenizer) => _tokenizer = tokenizer;

    public static SupraTextTokenizer Create(string path)
    {
        using var stream = File.OpenRead(path);
        return new SupraTextTokenizer(SentencePieceTokenizer.Create(stream, false, false));
    }

    public int[] Encode(string prompt)
    {
        var ids = _tokenizer.EncodeToIds(prompt, false, false, true, true);
        // At most 127 ids are kept so the end id fits. A prompt of 200 ids becomes 127 ids plus id
        // 1, and an empty prompt gives just [1].
        var count = Math.Min(ids.Count, MaximumLength - 1);
        var result = new int[count + 1];
        for (var index = 0; index < count; index++) result[index] = ids[index];
        result[^1] = EndOfSentenceId;
        return result;
    }
}
