using System;

namespace Taldenix.Encryption;

/// <summary>A failure of this library, with the kind of failure a caller can act on.</summary>
public sealed class EncryptionException : Exception
{
    /// <summary>
    /// The failure kind travels alongside the message, so a caller can branch on Failure without
    /// parsing the message text.
    /// </summary>
    public EncryptionException(EncryptionFailure failure, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
    }

    /// <summary>What went wrong.</summary>
    public EncryptionFailure Failure { get; }
}
