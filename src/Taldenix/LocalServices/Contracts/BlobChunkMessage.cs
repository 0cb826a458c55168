using System;

namespace Taldenix.LocalServices.Contracts;

/// <summary>
/// Carries one bounded blob chunk.
/// </summary>
/// <param name="Epoch">The current service epoch.</param>
/// <param name="RequestId">The request identifier owning the blob transfer.</param>
/// <param name="TransferId">The blob transfer identifier.</param>
/// <param name="Sequence">The zero-based chunk sequence number.</param>
/// <param name="TotalBytes">The complete blob byte count.</param>
/// <param name="Data">The chunk payload bytes.</param>
/// <param name="FinalSha256">The expected hash of all blob bytes, carried on every chunk.</param>
public sealed record BlobChunkMessage(
    Guid Epoch,
    Guid RequestId,
    Guid TransferId,
    int Sequence,
    long TotalBytes,
    byte[] Data,
    byte[] FinalSha256)
    : ServiceMessage;
