/*
 * Record pairing a candidate key with a generation id, compared by value.
 */
using System;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed record CoreServiceProvider(CandidateKey Candidate, Guid GenerationId);
