/*
 * Bundles an account usage state and diagnostic text with an inference account usage snapshot.
 */
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Sdk;

public sealed record WorkerAccountUsage(
        AccountUsageState State,
        string             Diagnostic,
        LlmAccountUsageSnapshot Snapshot);
