using System.Text.Json;

namespace Taldenix.LocalServices;

/// <summary>
/// Launch reservation holding the launch decision and, when present, the attempt identifier.
/// </summary>
public sealed record ServiceLaunchReservation(
    ServiceLaunchDecision Decision,
    Guid? AttemptId = null);

/// <summary>
/// One installed file inside a package revision.
/// </summary>
public sealed record ServicePackageFile(
    string Path,
    long Length,
    string Sha256,
    bool Executable);
