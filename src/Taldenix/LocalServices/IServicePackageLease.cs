namespace Taldenix.LocalServices;

/// <summary>
/// Retains the package that launched a service process.
/// </summary>
public interface IServicePackageLease : System.IDisposable
{
    /// <summary>
    /// Gets a value indicating whether the platform lease is still held.
    /// </summary>
    bool IsHeld { get; }
}
