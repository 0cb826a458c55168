/*
 * Records a plugin's version identity and the context for opening a core store against an expected
 * store state.
 */
using System;

namespace Taldenix.Agent.Sdk;

public sealed record CoreStoreVersion(
    string PluginId,
    string Version,
    string PackageFingerprint);

public sealed record CoreStoreOpeningContext(
    Guid OperationId,
    CoreStoreVersion Candidate,
    CoreDataStoreState ExpectedStore,
    CoreStoreVersion? Previous,
    string? PreviousPackageDirectory,
    bool HasHandoff);
