/*
 * Separate reader and writer contracts for agent text files; a read returns the file text as a
 * string, a write returns a result record.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public interface ILlmAgentTextFileReader
{
    Task<string> ReadAsync(
        LlmAgentTextFileReadRequest request,
        CancellationToken cancellationToken = default);
}

public interface ILlmAgentTextFileWriter
{
    Task<LlmAgentTextFileWriteResult> WriteAsync(
        LlmAgentTextFileWriteRequest request,
        CancellationToken cancellationToken = default);
}
