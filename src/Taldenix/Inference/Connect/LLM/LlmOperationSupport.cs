/*
 * Three-way answer for whether an operation is supported.
 */
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmOperationSupport
{
    Supported,
    Unsupported,
    Unknown
}
