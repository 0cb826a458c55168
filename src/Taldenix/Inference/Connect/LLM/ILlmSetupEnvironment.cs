/*
 * Setup environment for one transport: lists profiles, lists regions for an optional profile, and
 * validates a connection synchronously into a SetupValidation.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public interface ILlmSetupEnvironment
{
    LlmTransport Transport { get; }
    Task<IReadOnlyList<SetupChoice>> GetProfilesAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SetupChoice>> GetRegionsAsync(
        string? profile,
        CancellationToken cancellationToken = default);

    SetupValidation Validate(LlmConnection connection);
}
