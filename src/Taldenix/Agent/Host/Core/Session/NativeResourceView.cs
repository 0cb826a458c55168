using System.Collections.Immutable;

using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The native resources attributable to one session, with whether the engine could be asked at all.
/// <see cref="Coverage"/> is the difference between "this session has no native resources" and
/// "the engine's resource endpoints could not be reached"; consumers must not collapse the two.
/// </summary>
internal sealed record NativeResourceView(
    OperationSupport Coverage, string Diagnostic,
    ImmutableDictionary<NativeResourceKey, NativeResource> Resources);
