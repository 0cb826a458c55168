/*
 * Estimates token counts for text with a shared o200k_base tokenizer rather than the model's own,
 * and CliDiagnostic states that caveat.
 */
using System;
using Microsoft.ML.Tokenizers;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class LocalTokenCount
{
    public const string CliDiagnostic =
        "Estimated with a tokenizer that is not this model's; the CLI's own framing is not counted.";

    /// <summary>
    /// Lazy creates the tokenizer once, on the first Count call.
    /// </summary>
    private static readonly Lazy<TiktokenTokenizer> Tokenizer =
        new(() => TiktokenTokenizer.CreateForEncoding("o200k_base"));

    public static int Count(string text) =>
        Tokenizer.Value.CountTokens(text, considerPreTokenization: true, considerNormalization: true);
}
