using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Host → extension: protocol version and host SDK identity.</summary>
public sealed record InitializeParams(string ApiVersion, SdkIdentity Sdk);

/// <summary>An SDK's name and version.</summary>
public sealed record SdkIdentity(string Name, string Version);

/// <summary>
/// Extension → host, as the response to initialize: negotiated version, identity,
/// declared capabilities, settings schema, and encryption.
/// </summary>
public sealed record InitializeResult(
    string ApiVersion,
    ExtensionIdentity Extension,
    ProcessCapabilities ProcessCapabilities,
    PluginSettingsDefinition Settings,
    ExtensionEncryption Encryption);

/// <summary>Encryption key, key version and directive; the key is never printed.</summary>
[SecretRecord]
public sealed record ExtensionEncryption(byte[] Key, int KeyVersion, EncryptionDirective Directive)
{
    /// <summary>
    /// The record's generated ToString would print the key bytes; this override prints only whether
    /// a key is present, so logs never contain it. Key version and directive are not secret and
    /// stay visible. Keep this override whenever fields are added or renamed, since the generated
    /// form would otherwise print them all.
    /// </summary>
    public override string ToString()
        => $"ExtensionEncryption {{ Key = {(Key == null ? "none" : "redacted")}, KeyVersion = {KeyVersion}, Directive = {Directive} }}";
}

/// <summary>Encryption state with an optional failure category.</summary>
public sealed record EncryptionReport(PluginEncryptionState State, string? FailureCategory);

/// <summary>An extension's id and version.</summary>
public sealed record ExtensionIdentity(string Id, string Version);
