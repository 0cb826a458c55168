namespace Taldenix.Agent.Host.Core.Security;

// A conversion was asked for over a key that does not open the storage.
public sealed class VaultKeyMismatchException : Exception
{
    public VaultKeyMismatchException(string message) : base(message)
    {
    }
}

// Raised when an operation needs a key the host cannot produce without asking the user: the
// machine part is missing and the recovery password has not been typed. The caller reacts
// by collecting the password and retrying, so nothing shows a broken screen first.
public sealed class VaultLockedException : Exception
{
    public VaultLockedException(string message) : base(message)
    {
    }
}
