/*
 * Lets a data-folder teardown stop the shared Antigravity host-tools service by forwarding to
 * AntigravityHostTools.ReleaseAsync.
 */
namespace Taldenix.Inference.Connect.LLM.Providers;

internal sealed class AntigravityDataFolderUser : ILlmDataFolderUser
{
    public async ValueTask ReleaseAsync(CancellationToken cancellationToken = default)
        => await AntigravityHostTools.ReleaseAsync(cancellationToken).ConfigureAwait(false);
}
