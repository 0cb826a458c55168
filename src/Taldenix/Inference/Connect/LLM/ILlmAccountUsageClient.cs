/*
 * Contract that fetches an account usage snapshot for a connection and reports the transport it
 * serves.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmAccountUsageClient
{
    LlmTransport Transport { get; }
    Task<LlmAccountUsageSnapshot> GetAccountUsageAsync(
        LlmConnection connection,
        CancellationToken cancellationToken = default);
}
