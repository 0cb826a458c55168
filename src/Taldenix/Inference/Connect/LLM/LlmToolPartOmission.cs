/*
 * Internal reasons a tool part was omitted, covering route, model, invalid content and empty
 * content.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

internal enum LlmToolPartOmission
{
    UnsupportedByRoute,
    UnsupportedByModel,
    InvalidContent,
    Empty
}
