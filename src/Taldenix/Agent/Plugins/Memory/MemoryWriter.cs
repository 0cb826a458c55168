/*
 * Checks the fields of a memory save or update and, if they pass, hands a record keyed to the
 * current account to the records store. Failed checks return an already completed Invalid reply
 * without calling the store or the account lookup.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts;

namespace Taldenix.Agent.Plugins.Memory;

internal sealed class MemoryWriter(IMemoryRecords records, Func<CancellationToken, ValueTask<TaldenixAccountIdentity>> currentAccount)
{
    /// <summary>
    /// Validate returns null when title and text are both non-blank, so ?? falls through to the
    /// write.
    /// </summary>
    internal Task<StorageReply<MemoryWriteResult>> SaveAsync(string title, string text, CancellationToken token) => Validate(title, text)?? WriteAsync(key => records.SaveAsync(new(Guid.NewGuid(), key, title, text), token), token);
    internal Task<StorageReply<MemoryWriteResult>> UpdateAsync(Guid memoryId, long expectedRevision, string title, string text, CancellationToken token)
    {
        // Checks run in the order memoryId, expectedRevision, title, text, and only the first
        // failing field is reported.
        if (memoryId == Guid.Empty) return Task.FromResult(Invalid("memoryId"));
        if (expectedRevision < 1) return Task.FromResult(Invalid(nameof(expectedRevision)));
        return Validate(title, text) ?? WriteAsync(key => records.UpdateAsync(new(Guid.NewGuid(), key, memoryId, expectedRevision, title, text), token), token);
    }

    private static Task<StorageReply<MemoryWriteResult>>? Validate(string title, string text) => string.IsNullOrWhiteSpace(title)? Task.FromResult(Invalid(nameof(title))) : string.IsNullOrWhiteSpace(text)? Task.FromResult(Invalid(nameof(text))) : null;
    private async Task<StorageReply<MemoryWriteResult>> WriteAsync(Func<string, Task<StorageReply<MemoryWriteResult>>> write, CancellationToken token)
    {
        // The account is read again after the write and both readings go to RequireSame, so an
        // account change is checked only after the write was issued.
        var before = await currentAccount(token).ConfigureAwait(false); var reply = await write(SignedInAccount.Key(before)).ConfigureAwait(false); var after = await currentAccount(token).ConfigureAwait(false); SignedInAccount.RequireSame(before, after);
        // Any other error, or success, passes through unchanged.
        return reply.Error?.Kind == StorageErrorKind.Conflict ? Conflict() : reply;
    }
    private static StorageReply<MemoryWriteResult> Invalid(string field) => new(null, new(StorageErrorKind.Invalid, $"The memory request is invalid: {field}.", field));
    private static StorageReply<MemoryWriteResult> Conflict() => new(null, new(StorageErrorKind.Conflict, "The memory changed before this update completed. Search for it again before updating.", "expectedRevision"));
}
