/*
 * Internal modes for carrying rich content: unsupported, native, or as text.
 */
using System.Security.Cryptography;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

internal enum LlmRichContentCarriage
{
    Unsupported,
    Native,
    Text
}
