/*
 * Enums naming the side that compacts context, who is responsible for compaction, and how context
 * size was measured.
 */
using Taldenix.Inference.Common.LLM;
using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM;

public enum LlmCompactionSide
{
    Host,
    Provider
}

public enum LlmCompactionResponsibility
{
    Provider,
    Host
}

public enum LlmContextMeasurementSource
{
    Unknown,
    Estimated,
    Mixed
}
