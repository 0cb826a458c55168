/*
 * Declares a base record for sent tool parts and its text variant.
 */
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal abstract record SentToolPart;
internal sealed record SentText(string Text) : SentToolPart;
