/*
 * Internal choice of sending tool history as structured data or as text.
 */
using Taldenix.Inference.Common.LLM;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM;

internal enum LlmToolHistory
{
    Structured,
    Text
}
