/*
 * Pairs a background resource change with its before and after snapshots.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

sealed record BackgroundNotice(
    BackgroundResourceChanged Change,
    BackgroundResourceSnapshot Before,
    BackgroundResourceSnapshot After);
