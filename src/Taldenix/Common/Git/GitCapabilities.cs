namespace Taldenix.Common.Git;

/// <summary>Whether a usable git is installed; when it is not, the diagnostic says why.</summary>
public sealed record GitCapabilities(bool IsAvailable, string? Diagnostic = null);

/// <summary>The result of adding an ignore rule for a path; AlreadyPresent means nothing was written.</summary>
public sealed record GitIgnoreResult(string Path, bool AlreadyPresent);
