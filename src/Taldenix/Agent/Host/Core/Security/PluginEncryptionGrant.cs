using Taldenix.Agent.Sdk;
using Taldenix.Encryption;

namespace Taldenix.Agent.Host.Core.Security;

// A store key paired with the encryption directive that applies to it.
public sealed record PluginEncryptionGrant(StoreKey Key, EncryptionDirective Directive);
