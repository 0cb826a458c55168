namespace Taldenix.Encryption;

/// <summary>
/// Each value needs a label in VaultKey.KindLabel, otherwise DeriveStoreKey throws for it. The
/// labels feed key derivation.
/// </summary>
public enum StoreKind
{
    Database,
    Asset,
    Plugin,
    Settings,
}

/// <summary>Why a seal or an open could not be done.</summary>
public enum EncryptionFailure
{
    /// <summary>The operation was given no key at all.</summary>
    KeyRequired,
    /// <summary>The supplied key was not accepted.</summary>
    KeyRejected,
    /// <summary>Stored data failed its integrity check.</summary>
    Tampered,
    /// <summary>The stored format is not supported.</summary>
    UnsupportedFormat,
    /// <summary>The input is too large.</summary>
    TooLarge,
    /// <summary>SQLCipher is unavailable.</summary>
    SqlCipherUnavailable,
    /// <summary>The sources of a conversion do not agree.</summary>
    ConversionMismatch,
}
