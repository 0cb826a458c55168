/*
 * Internal outcome for a tool part: delivered as is, converted or omitted.
 */
using Taldenix.Inference.Common.LLM;
using Draft202012Schema = Json.Schema.JsonSchema;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM;

internal enum LlmToolPartDelivery
{
    Delivered,
    Converted,
    Omitted
}
