namespace Taldenix.Agent.Host.Core;

/// <summary>
/// A host upgrade that a helper finishes after this process exits. Only the restore point is
/// written so far: the platforms' staging and install steps (MacHostUpgrade) are not.
/// </summary>
public abstract partial class HelperHostUpgrade
{
    /// <summary>
    /// Where the installation being replaced is kept while a candidate installs, beside the
    /// application folder, so a candidate that does not install is restored from it.
    /// </summary>
    public static string RestorePoint(string application)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(application);
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(application));
        return Path.Combine(Path.GetDirectoryName(full)!, ".taldenix-restore-point", Path.GetFileName(full));
    }
}
