/*
 * Combines several session snapshots and two status flags into one positional record with value
 * equality.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

internal sealed record SessionObservation(
    SessionRuntimeSnapshot Runtime,
    ModelTransitionSnapshot Model,
    ProviderPolicyObservation Policy,
    bool StopRequested,
    bool Busy,
    SessionStatisticsSnapshot Statistics);
