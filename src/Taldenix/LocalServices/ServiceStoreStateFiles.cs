/*
 * Reads, writes and deletes a single owner-state file inside an existing store directory, and
 * deletes an owner folder tree. Every method runs synchronously, checks cancellation once up front
 * and returns a completed task, and a missing store directory throws DirectoryNotFoundException.
 */
using System.Text.Json;

namespace Taldenix.LocalServices;

/// <summary>
/// Stores one account's chosen owner identity with owner-only file permissions.
/// </summary>
internal static class ServiceStoreStateFiles
{
    private const string FileName = "owner-state.json";

    internal static Task<ReadOnlyMemory<byte>?> ReadAsync(
        ServiceFileSystem files,
        string storePath,
        CancellationToken cancellationToken
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var directory = files.OpenExistingPrivateDirectory(storePath)
            ?? throw new DirectoryNotFoundException("The owned store directory is missing.");
        // An absent file returns null, not an empty value.
        byte[]? value = directory.ReadPrivateFile(FileName);
        return Task.FromResult(value is null ? default(ReadOnlyMemory<byte>?) : value);
    }

    /// <summary>
    /// Removes the current account's owner folder when it exists.
    /// </summary>
    internal static Task RemoveOwnerFolderAsync(
        ServiceFileSystem files,
        string ownerPath,
        CancellationToken cancellationToken
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The handle serves only as an existence check and is disposed at the end of this block,
        // before RemoveTree runs; a missing folder makes the call a no-op.
        using (var directory = files.OpenExistingPrivateDirectory(ownerPath))
        {
            if (directory is null)
            {
                return Task.CompletedTask;
            }
        }
        files.RemoveTree(ownerPath);
        return Task.CompletedTask;
    }

    internal static Task PublishAsync(
        ServiceFileSystem files,
        string storePath,
        ReadOnlyMemory<byte> state,
        CancellationToken cancellationToken
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var directory = files.OpenExistingPrivateDirectory(storePath)
            ?? throw new DirectoryNotFoundException("The owned store directory is missing.");
        // The caller's bytes are written as given, with no check of their content.
        directory.PublishPrivateFile(FileName, state.Span);
        return Task.CompletedTask;
    }
}
