/*
 * Captures the options of every worker connection at one observed time, tagged with a generation
 * id and a numeric connection revision.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Sdk;

public sealed record WorkerOptionsSnapshot(
        DateTimeOffset                    ObservedAt,
        Guid                              GenerationId,
        long                              ConnectionRevision,
        IReadOnlyList<WorkerConnectionOptions> Connections);
