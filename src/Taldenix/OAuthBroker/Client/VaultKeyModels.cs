namespace Taldenix.OAuthBroker.Client;

/// <summary>The vault root key wrapped for an attested caller's agreed key.</summary>
public sealed record VaultKeyResponse(string RootKey, int KeyVersion, string Fingerprint);

/// <summary>A wrapped root key to back up for the caller's account (opt-in; REST only).</summary>
public sealed record StoreKeyRequest(string RootKey, int KeyVersion, string Fingerprint);

/// <summary>The broker's reply to a back-up: <c>stored</c>, <c>unchanged</c>, or <c>conflict</c>.</summary>
public sealed record StoreKeyResponse(string Result);
