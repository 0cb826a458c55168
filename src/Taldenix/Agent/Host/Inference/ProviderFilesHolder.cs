/*
 * Releases every data-folder user one after another, waiting for each before the next, when the
 * data store is released, while reopening does nothing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Inference;

internal sealed class ProviderFilesHolder : IDataStoreHolder
{
    /// <summary>
    /// The sequence is enumerated again on each ReleaseAsync call.
    /// </summary>
    private IEnumerable<ILlmDataFolderUser> folderUsers;

    public ProviderFilesHolder(IEnumerable<ILlmDataFolderUser> users)
    {
        folderUsers = users;
    }

    public async ValueTask ReleaseAsync(CancellationToken cancellationToken)
    {
        foreach (ILlmDataFolderUser user in folderUsers)
        {
            await user.ReleaseAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public ValueTask ReopenAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
