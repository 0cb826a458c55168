/*
 * Result records for a conditional write batch: the batch result holds one item per path, giving
 * its outcome, before and after hashes, and an optional reason or refusal.
 */
using System.Collections.Generic;
using System.IO;
using Taldenix.Encryption;

namespace Taldenix.Agent.Sdk;

public sealed record ConditionalWriteItem(
    string Path, ConditionalWriteOutcome Outcome, string BeforeHash, string AfterHash,
    string? Reason, ConditionalWriteRefusal? Refusal = null);

public sealed record ConditionalWriteBatchResult(IReadOnlyList<ConditionalWriteItem> Items);
