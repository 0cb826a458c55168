/*
 * Reads a tokenizer JSON file and turns it into a BpeTokenizer: it rejects any model that is not
 * byte-fallback BPE, rebuilds the vocabulary as an array indexed by token id, gives each added
 * token type 3, and joins each merge pair into one space-separated string; Encode then returns
 * that tokenizer's ids as an array.
 */
using System.Text.Json;
using TensorSharp.Runtime;

namespace Taldenix.Inference.Tensor.Embedding.Gemma;

/// <summary>SentencePiece tokenisation for EmbeddingGemma through TensorSharp.</summary>
internal sealed class GemmaTokenizer
{
    private readonly BpeTokenizer tokenizer;
    public GemmaTokenizer(BpeTokenizer tokenizer) => this.tokenizer = tokenizer;

    internal static GemmaTokenizer Load(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = document.RootElement;
        var model = root.GetProperty("model");
        if (model.GetProperty("type").GetString() != "BPE" || !model.GetProperty("byte_fallback").GetBoolean())
            throw new InvalidDataException("EmbeddingGemma requires its byte-fallback BPE tokenizer.");
        var vocab = model.GetProperty("vocab");
        // The array is sized by the highest id plus one, so ids 0, 1 and 3 give four slots and the
        // empty slot 2 fails the check below.
        var tokens = new string[vocab.EnumerateObject().Max(item => item.Value.GetInt32()) + 1];
        foreach (var item in vocab.EnumerateObject()) tokens[item.Value.GetInt32()] = item.Name;
        if (tokens.Any(string.IsNullOrEmpty)) throw new InvalidDataException("The EmbeddingGemma vocabulary has missing entries.");
        var types = new int[tokens.Length];
        // Token types start at 0, and only ids listed under added_tokens are set to 3.
        foreach (var special in root.GetProperty("added_tokens").EnumerateArray())
            types[special.GetProperty("id").GetInt32()] = 3;
        // Each merge entry is read as a two-element array, so a pair such as "a" and "b" becomes
        // "a b".
        var merges = model.GetProperty("merges").EnumerateArray()
            .Select(item => item[0].GetString() + " " + item[1].GetString()).ToArray();
        return new(new(tokens, types, merges, 2, [1], true, true, "gemma4"));
    }

    internal int[] Encode(string text) => tokenizer.Encode(text, true).ToArray();
}
