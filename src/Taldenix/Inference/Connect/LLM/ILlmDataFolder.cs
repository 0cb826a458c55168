/*
 * One contract reads the data folder as a string; another exposes ReleaseAsync for a folder user.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmDataFolder
{
    ValueTask<string> ReadAsync(
        CancellationToken cancellationToken = default);
}

public interface ILlmDataFolderUser
{
    ValueTask ReleaseAsync(
        CancellationToken cancellationToken = default);
}
