/*
 * Reads the two files shipped with a Laya model: the agent configuration, into validated token
 * window lengths and temperatures, and a Hugging Face tokenizer.json, into a byte-level BPE
 * tokenizer. Each type has an async loader that opens and parses the file and a Parse method that
 * works on an already parsed element, throwing InvalidDataException when the shape or values are
 * wrong.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.ML.Tokenizers;

namespace Taldenix.Inference.Tensor.Decision.Laya;

/// <summary>
/// The agent configuration shipped beside a Laya model (<c>rl_agent_config.json</c>): the token
/// window (<c>max_length</c>), the part of it a question's head may take (<c>max_head_length</c>)
/// and the softmax temperature, one for all questions or one per question type
/// (<c>temperature</c> as a number, or an object of type number to temperature with an optional
/// <c>default</c>).
/// </summary>
public sealed class LayaAgentConfiguration
{
    /// <summary>
    /// The fallback temperature: the plain number, the object's "default" entry, or 1 when neither
    /// is given.
    /// </summary>
    private readonly double _temperature;
    /// <summary>
    /// Per question type overrides keyed by the numeric type; types not listed use _temperature.
    /// </summary>
    private readonly IReadOnlyDictionary<int, double> _byType;

    private LayaAgentConfiguration(int maximumLength, int maximumHeadLength, double temperature, IReadOnlyDictionary<int, double> byType)
    {
        MaximumLength = maximumLength;
        MaximumHeadLength = maximumHeadLength;
        _temperature = temperature;
        _byType = byType;
    }

    public int MaximumLength { get; }

    public int MaximumHeadLength { get; }

    /// <summary>The temperature for a question type; the option count does not change it.</summary>
    public double Temperature(int questionType, int optionCount) =>
        _byType.TryGetValue(questionType, out var value) ? value : _temperature;

    public static async Task<LayaAgentConfiguration> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        return Parse(document.RootElement);
    }

    public static LayaAgentConfiguration Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The Laya agent configuration must be a JSON object.");
        // Both lengths are required and must fit in a 32-bit integer; a missing value, a fraction
        // or text throws.
        int maximumLength = Integer(root, "max_length");
        int maximumHeadLength = Integer(root, "max_head_length");
        // For example max_length 2048 with max_head_length 512 is accepted, while a head of 2048
        // or a window of 4 is rejected, since the head must be strictly shorter than the window.
        if (maximumLength is < 8 or > 65_536 || maximumHeadLength < 1 || maximumHeadLength >= maximumLength)
            throw new InvalidDataException("The Laya token window is out of range.");
        double temperature = 1;
        var byType = new Dictionary<int, double>();
        if (root.TryGetProperty("temperature", out var value))
        {
            // With {"default":0.7,"3":1.2}, type 3 gets 1.2 and every other type 0.7;
            // NumberStyles.None means keys such as "-1" or " 3" are treated as unknown types and
            // throw.
            if (value.ValueKind == JsonValueKind.Number)
                temperature = Positive(value);
            else if (value.ValueKind == JsonValueKind.Object)
                foreach (var entry in value.EnumerateObject())
                {
                    if (entry.Name == "default") temperature = Positive(entry.Value);
                    else if (int.TryParse(entry.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var type)) byType[type] = Positive(entry.Value);
                    else throw new InvalidDataException($"Unknown Laya question type '{entry.Name}'.");
                }
            else throw new InvalidDataException("The Laya temperature must be a number or an object.");
        }
        return new(maximumLength, maximumHeadLength, temperature, byType);
    }

    private static int Integer(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.TryGetInt32(out var number)
            ? number
            : throw new InvalidDataException($"The Laya agent configuration needs an integer '{name}'.");

    /// <summary>
    /// Rejects zero, negatives, NaN, infinities and any non-number value.
    /// </summary>
    private static double Positive(JsonElement value) =>
        value.TryGetDouble(out var number) && double.IsFinite(number) && number > 0
            ? number
            : throw new InvalidDataException("A Laya temperature must be a positive number.");
}

/// <summary>
/// Laya's byte-level BPE tokenizer, read from the vocabulary and merges of a Hugging Face
/// <c>tokenizer.json</c> and run by Microsoft.ML.Tokenizers. Ids come without special tokens.
/// </summary>
internal sealed class LayaTokenizer : ILayaTokenizer
{
    private readonly Tokenizer _tokenizer;

    private LayaTokenizer(Tokenizer tokenizer) => _tokenizer = tokenizer;

    /// <summary>
    /// Returns the ids from the BPE model without adding special tokens.
    /// </summary>
    public IReadOnlyList<int> Encode(string text) => _tokenizer.EncodeToIds(text);

    public static async Task<LayaTokenizer> CreateAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        return Parse(document.RootElement);
    }

    public static LayaTokenizer Parse(JsonElement root)
    {
        if (!root.TryGetProperty("model", out var model) || !model.TryGetProperty("vocab", out var vocab) || vocab.ValueKind != JsonValueKind.Object
            || !model.TryGetProperty("merges", out var merges) || merges.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The Laya tokenizer needs a BPE model with a vocabulary and merges.");
        // The merges file reader expects a version header line, followed by one space-separated
        // pair per line.
        var lines = new StringBuilder("#version: 0.2\n");
        foreach (var merge in merges.EnumerateArray())
        {
            // Merges may be stored as "a b" strings or as two-element arrays; both become the same
            // "a b" line.
            var pair = merge.ValueKind switch
            {
                JsonValueKind.String => merge.GetString()!,
                JsonValueKind.Array when merge.GetArrayLength() == 2 => merge[0].GetString() + " " + merge[1].GetString(),
                _ => throw new InvalidDataException("A Laya tokenizer merge must be a pair."),
            };
            lines.Append(pair).Append('\n');
        }
        // The vocabulary object is handed over as its raw JSON text.
        using var vocabulary = new MemoryStream(Encoding.UTF8.GetBytes(vocab.GetRawText()));
        using var mergeLines = new MemoryStream(Encoding.UTF8.GetBytes(lines.ToString()));
        // Malformed vocabulary or merges surface as ArgumentException from the library and are
        // rethrown as InvalidDataException, like every other format error here.
        try { return new(CodeGenTokenizer.Create(vocabulary, mergeLines)); }
        catch (ArgumentException exception) { throw new InvalidDataException("The Laya tokenizer vocabulary or merges are malformed.", exception); }
    }
}
