/*
 * Contract that loads a connection by id and saves its credential JSON along with an expected
 * version string.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmConnectionSource
{
    Task<LlmConnection> GetConnectionAsync(
        string connectionId,
        CancellationToken cancellationToken = default);

    Task SaveCredentialAsync(
        string connectionId,
        string credentialJson,
        string expectedVersion,
        CancellationToken cancellationToken = default);
}
