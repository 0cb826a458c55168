// Stand-in for TensorSharp's BPE tokenizer (TensorSharp is outside code that no registry serves),
// written from its callers: a SentencePiece-style BPE over a dense vocabulary. Spaces become the
// "▁" marker, adjacent symbols are merged by merge rank, and with byte fallback a symbol that is
// not in the vocabulary is spelled as its UTF-8 bytes "<0xXX>".
using System.Text;

namespace TensorSharp.Runtime;

public sealed class BpeTokenizer
{
    private readonly Dictionary<string, int> _ids = new(StringComparer.Ordinal);
    private readonly Dictionary<(string, string), int> _ranks = new();
    private readonly int _bos;
    private readonly bool _addBos;
    private readonly bool _byteFallback;

    /// <param name="tokens">Token text by id.</param>
    /// <param name="types">Token type by id (3 marks added special tokens, which plain text never produces).</param>
    /// <param name="merges">Merge pairs "left right", highest priority first.</param>
    /// <param name="bosId">The id put in front when special tokens are added.</param>
    /// <param name="eosIds">End-of-sequence ids (not appended by <see cref="Encode"/>).</param>
    /// <param name="addBos">Whether special tokens include the beginning-of-sequence id.</param>
    /// <param name="byteFallback">Whether unknown symbols are spelled as byte tokens.</param>
    /// <param name="preset">The model family the vocabulary comes from.</param>
    public BpeTokenizer(string[] tokens, int[] types, string[] merges, int bosId, int[] eosIds, bool addBos, bool byteFallback, string preset)
    {
        for (var id = 0; id < tokens.Length; id++)
            if (types.Length <= id || types[id] != 3)
                _ids.TryAdd(tokens[id], id);
        for (var rank = 0; rank < merges.Length; rank++)
        {
            var parts = merges[rank].Split(' ', 2);
            if (parts.Length == 2) _ranks.TryAdd((parts[0], parts[1]), rank);
        }
        (_bos, _addBos, _byteFallback, Preset, EosIds) = (bosId, addBos, byteFallback, preset, eosIds);
    }

    public string Preset { get; }

    public int[] EosIds { get; }

    public List<int> Encode(string text, bool addSpecialTokens)
    {
        var ids = new List<int>();
        if (addSpecialTokens && _addBos) ids.Add(_bos);
        if (text.Length == 0) return ids;
        var symbols = new List<string>();
        var normalized = text.Replace(' ', '▁');
        for (var i = 0; i < normalized.Length; i += char.IsSurrogatePair(normalized, i) ? 2 : 1)
            symbols.Add(char.ConvertFromUtf32(char.ConvertToUtf32(normalized, i)));
        while (symbols.Count > 1)
        {
            int best = -1, bestRank = int.MaxValue;
            for (var i = 0; i < symbols.Count - 1; i++)
                if (_ranks.TryGetValue((symbols[i], symbols[i + 1]), out var rank) && rank < bestRank)
                    (best, bestRank) = (i, rank);
            if (best < 0) break;
            symbols[best] += symbols[best + 1];
            symbols.RemoveAt(best + 1);
        }
        foreach (var symbol in symbols)
        {
            if (_ids.TryGetValue(symbol, out var id)) { ids.Add(id); continue; }
            if (!_byteFallback) throw new InvalidDataException($"The symbol '{symbol}' is not in the vocabulary.");
            foreach (var b in Encoding.UTF8.GetBytes(symbol))
                ids.Add(_ids.TryGetValue($"<0x{b:X2}>", out var byteId) ? byteId
                    : throw new InvalidDataException($"The vocabulary has no byte token for 0x{b:X2}."));
        }
        return ids;
    }
}
