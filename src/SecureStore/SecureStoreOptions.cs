namespace SecureStore;

/// <summary>How the platform credential store names and isolates the application's secrets.</summary>
public sealed class SecureStoreOptions
{
    /// <summary>The service name the secrets are filed under (a reverse-DNS application id).</summary>
    public string ServiceName { get; set; } = string.Empty;

    /// <summary>The label a keystore shows beside the application's entries.</summary>
    public string? Label { get; set; }

    /// <summary>On macOS, keeps the secrets in the data-protection keychain, readable by this application only.</summary>
    public bool RequireApplicationIsolation { get; set; }

    /// <summary>The store used on a platform that has none of its own.</summary>
    public Func<ICredentialStore?>? Fallback { get; set; }

    /// <summary>Throws when the options cannot name a store.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ServiceName))
        {
            throw new SecureStoreException("The secure store needs a service name.");
        }

        if (ServiceName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || ServiceName is "." or "..")
        {
            throw new SecureStoreException($"The service name '{ServiceName}' is not a valid store name.");
        }
    }
}
