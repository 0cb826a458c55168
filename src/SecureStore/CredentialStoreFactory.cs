namespace SecureStore;

/// <summary>Builds the credential store for the running platform.</summary>
public static class CredentialStoreFactory
{
    /// <summary>Creates the platform-native store described by <paramref name="options"/>.</summary>
    /// <remarks>Validates the options first, so configuration errors surface here rather than on first use.</remarks>
    public static ICredentialStore Create(SecureStoreOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();

        // macOS picks between two keychain stores by the isolation option; the other platforms
        // take no such choice.
        if (OperatingSystem.IsMacOS())
        {
            return options.RequireApplicationIsolation
                ? new MacDataProtectionKeychainCredentialStore(options)
                : new MacKeychainCredentialStore(options);
        }

        if (OperatingSystem.IsWindows())
        {
            return new WindowsCredentialManagerCredentialStore(options);
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxSecretServiceCredentialStore(options);
        }

        // An unknown platform uses the caller's fallback, and uses the unsupported store when
        // there is none or it returns null.
        return options.Fallback?.Invoke() ?? new UnsupportedPlatformCredentialStore();
    }
}
