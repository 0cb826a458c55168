/*
 * Turns a plugin or extension manifest read from a JSON stream into a PluginManifest, checking
 * every field before any value is used. ReadAsync parses the stream, checks that all text decodes,
 * reads manifestVersion (and kind for version 2), then hands the root to ReadPlugin or
 * ReadExtension. Each reader first lists the field names it accepts through Object, then reads
 * each section with small helpers (Optional, Required, Text, Array, Unique). These helpers throw
 * InvalidDataException with a path such as "$.tools[2].effect". Plugin manifests also get checks
 * across sections once surfaces are known: settings-page tags, structured settings and tool-source
 * managedIn. The only shared state is two static read-only fields: the schema validator and the
 * setting deserializer options.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Infrastructure.Settings;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

/// <summary>Reads one plugin manifest object without importing the plugin executable.</summary>
public static class PluginManifestReader
{
    /// <summary>
    /// One validator instance serves every call. It checks tool input and output schemas, declared
    /// bus-topic schemas, and the item schemas of structured settings and their sources.
    /// </summary>
    private static readonly PluginToolSchemaValidator ToolSchemas = new();

    /// <summary>
    /// Options for deserializing a SettingDefinition. Property names are camelCase, any JSON member
    /// the type does not map is rejected, and required constructor parameters and nullable
    /// annotations are enforced. Enums are read as lower kebab-case strings, so "user-and-project"
    /// binds to a member named UserAndProject.
    /// </summary>
    private static readonly JsonSerializerOptions SettingOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower) },
    };

    /// <summary>Reads one duplicate-free, strictly structural JSON object without code execution or path IO.</summary>
    public static async Task<PluginManifest> ReadAsync(Stream source, CancellationToken cancellationToken = default)
    {
        // Throws before any parsing starts.
        ArgumentNullException.ThrowIfNull(source);
        // Duplicate property names are rejected while parsing, so each later TryGetProperty lookup
        // has exactly one value to find. The document is disposed when this method returns, so any
        // JsonElement kept in the result must be cloned first (see ReadTool and ReadPublish).
        using var document = await JsonDocument.ParseAsync(
            source,
            new JsonDocumentOptions { AllowDuplicateProperties = false },
            cancellationToken).ConfigureAwait(false);
        // CheckText runs before the root kind is checked. It decodes every string and property
        // name, so a malformed escape anywhere fails the whole manifest, even inside a section
        // that is never read.
        var root = document.RootElement;
        // The InvalidOperationException raised while decoding is rethrown as InvalidDataException,
        // so every manifest fault reaches the caller as the same exception type.
        try { CheckText(root); }
        catch (InvalidOperationException exception) { throw new InvalidDataException("The manifest contains invalid Unicode text.", exception); }
        // A root that is an array, string or number fails here with the location "$".
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw Error("$", "requires an object");
        }
        // The value must be a JSON number that fits an Int32 and equals 1 or 2. The string "2"
        // fails on ValueKind, and 3 fails the range test.
        var versionElement = Required(root, "manifestVersion", "$");
        if (versionElement.ValueKind != JsonValueKind.Number
            || !versionElement.TryGetInt32(out var version)
            || (version is not 1 and not 2))
        {
            throw Error("$.manifestVersion", "requires supported format 1 or 2");
        }
        // Version 1 is always a plugin and kind is not read at all; the version-1 field list in
        // ReadPlugin does not even accept "kind". Version 2 requires kind to be exactly "plugin"
        // or "extension".
        var kind = version == 1 ? FeatureKind.Plugin : Text(root, "kind", "$") switch
        {
            "plugin" => FeatureKind.Plugin,
            "extension" => FeatureKind.Extension,
            _ => throw Error("$.kind", "requires plugin or extension"),
        };
        // ReadExtension is not given the version, because extensions can only be declared in a
        // version-2 manifest.
        return kind == FeatureKind.Plugin ? ReadPlugin(root, version, cancellationToken) : ReadExtension(root, cancellationToken);
    }

    /// <summary>
    /// number is the manifest version. It only selects which top-level field names are accepted.
    /// </summary>
    private static PluginManifest ReadPlugin(JsonElement root, int number, CancellationToken cancellationToken)
    {
        // Version 2 adds kind, dependencies, exports, serviceExports, roles, pluginRole and
        // profiles. A version-1 manifest that uses "roles" fails with "$.roles is not a manifest
        // field." Because those sections are absent in version 1, their readers below return empty
        // values.
        Object(root, "$",
            number == 2
                ? new[] { "manifestVersion", "id", "name", "version", "description", "contractVersion", "minimumHostSdkVersion", "entry", "settings", "surfaces", "commands", "tools", "toolSources", "instructionHandlers", "capabilities", "publishes", "secrets", "accounts", "composerNamespaces", "encryption", "dataRemoval", "parameters", "kind", "dependencies", "exports", "serviceExports", "roles", "pluginRole", "profiles" }
                : new[] { "manifestVersion", "id", "name", "version", "description", "contractVersion", "minimumHostSdkVersion", "entry", "settings", "surfaces", "commands", "tools", "toolSources", "instructionHandlers", "capabilities", "publishes", "secrets", "accounts", "composerNamespaces", "encryption", "dataRemoval", "parameters" });
        // ReadIdentity checks id and version and reads the settings. The id it returns is needed
        // for the dependency and settings-page checks below.
        var (id, name, version, settingsDefinition) = ReadIdentity(root);
        // Only major.minor is accepted here. For example, "1.4" is accepted and "1.4.0" is
        // rejected.
        var contractVersion = ContractVersion(Text(root, "contractVersion", "$"), "$.contractVersion");
        var entryObject = Required(root, "entry", "$");
        // The entry object accepts only assembly and type. Both are required nonblank strings read
        // on the next line.
        Object(entryObject, "$.entry", "assembly", "type");
        // The assembly path goes through PluginPackagePath.Normalize before it is stored.
        var entry = new PluginEntryDeclaration(Path(Text(entryObject, "assembly", "$.entry")), Text(entryObject, "type", "$.entry"));
        // Surfaces are read before the cross-checks that follow, because settings-page tags,
        // structured settings and tool-source managedIn all look them up. Duplicate surface IDs
        // are rejected.
        var surfaces = Unique(Array(root, "surfaces", "$", ReadSurface), item => item.Id, "$.surfaces");
        // Each settings-page attachment must carry the one tag derived from this plugin's id and
        // its surface id.
        CheckSettingsPages(id, surfaces);
        // Runs after the settings are read (inside ReadIdentity) and after the surfaces are read
        // (above).
        CheckStructuredSettingsPage(settingsDefinition, surfaces);
        // Any managedIn must name one of the surfaces just read.
        var toolSources = ReadToolSources(root, surfaces);
        // Constructor arguments are evaluated left to right, so when several sections are invalid,
        // the first one in this order is the error reported.
        return new PluginManifest(id, name, version, Text(root, "description", "$"), contractVersion, entry, settingsDefinition, surfaces,
            Unique(Array(root, "commands", "$", ReadCommand), item => item.Id, "$.commands"),
            Unique(Array<PluginToolDeclaration>(root, "tools", "$", (element, location) => ReadTool(element, location, cancellationToken)), item => item.Id, "$.tools"),
            toolSources, Unique(Strings(root, "instructionHandlers", "$"), static value => value, "$.instructionHandlers"),
            Strings(root, "capabilities", "$"))
        {
            // The initializer reads the optional sections. Each returns an empty value, false or
            // null when its property is absent.
            Publishes = ReadPublishes(root, cancellationToken),
            Secrets = ReadSecrets(root),
            Accounts = ReadAccounts(root),
            ComposerNamespaces = ReadComposerNamespaces(root),
            Dependencies = ReadDependencies(root, id, FeatureKind.Plugin),
            Exports = ReadExports(root),
            ServiceExports = ReadServiceExports(root),
            Roles = ReadRoles(root),
            PluginRole = ReadPluginRole(root, "$"),
            Profiles = ReadProfiles(root),
            EncryptionSubscriber = ReadEncryptionSubscriber(root),
            DataRemovalPrompt = ReadDataRemovalPrompt(root),
            Parameters = ReadParameters(root),
            MinimumHostSdkVersion = root.TryGetProperty("minimumHostSdkVersion", out _) ? ContractVersion(Text(root, "minimumHostSdkVersion", "$"), "$.minimumHostSdkVersion", allowPatch: true) : null,
        };
    }

    /// <summary>
    /// Extensions share the identity, commands, tools, tool sources, publishes, secrets, accounts,
    /// dependencies and parameters readers with plugins. They have no surfaces, capabilities,
    /// exports, roles or profiles.
    /// </summary>
    private static PluginManifest ReadExtension(JsonElement root, CancellationToken cancellationToken)
    {
        // Unlike plugins, kind is always an accepted field here, and extensions add apiVersion,
        // runtime and turnContext.
        Object(root, "$", "manifestVersion", "kind", "id", "name", "version", "description", "apiVersion", "runtime", "entry", "settings", "secrets", "accounts", "commands", "tools", "toolSources", "publishes", "turnContext", "dependencies", "composerNamespaces", "encryption", "dataRemoval", "parameters");
        var (id, name, version, settings) = ReadIdentity(root);
        // apiVersion takes the constructor position that contractVersion fills for a plugin. It is
        // likewise limited to major.minor.
        var apiVersion = ContractVersion(Text(root, "apiVersion", "$"), "$.apiVersion");
        // Runtime values are case-sensitive, so "CSharp" is rejected.
        var runtime = Text(root, "runtime", "$") switch
        {
            "csharp" => ExtensionRuntimeKind.Csharp,
            "python" => ExtensionRuntimeKind.Python,
            _ => throw Error("$.runtime", "requires csharp or python"),
        };
        // The entry object names "sources" instead of "assembly". Its path is normalized in the
        // same way.
        var entryObject = Required(root, "entry", "$");
        Object(entryObject, "$.entry", "sources", "type");
        var entry = new PluginEntryDeclaration(Path(Text(entryObject, "sources", "$.entry")), Text(entryObject, "type", "$.entry"));
        // Optional treats an explicit null as absent, so "turnContext": null yields no turn
        // context.
        var turn = Optional(root, "turnContext") is { } turnObject ? ReadTurnContext(turnObject) : null;
        // Surfaces are always empty for an extension, so tool sources are checked against none.
        // Any managedIn on an extension's tool source therefore fails with "names no surface of
        // this manifest".
        return new PluginManifest(id, name, version, Text(root, "description", "$"), apiVersion, entry, settings, ImmutableArray<PluginSurfaceDeclaration>.Empty,
            Unique(Array(root, "commands", "$", ReadCommand), item => item.Id, "$.commands"),
            Unique(Array<PluginToolDeclaration>(root, "tools", "$", (element, location) => ReadTool(element, location, cancellationToken)), item => item.Id, "$.tools"),
            ReadToolSources(root, ImmutableArray<PluginSurfaceDeclaration>.Empty),
            turn is null ? ImmutableArray<string>.Empty : ImmutableCollectionsMarshal.AsImmutableArray(new[] { turn.HandlerId }),
            ImmutableArray<string>.Empty)
        {
            // Kind is set explicitly to Extension here; ReadPlugin does not assign Kind.
            Publishes = ReadPublishes(root, cancellationToken),
            Secrets = ReadSecrets(root),
            Accounts = ReadAccounts(root),
            ComposerNamespaces = ReadComposerNamespaces(root),
            Dependencies = ReadDependencies(root, id, FeatureKind.Extension),
            Kind = FeatureKind.Extension, Extension = new ExtensionDeclaration(runtime, turn), EncryptionSubscriber = ReadEncryptionSubscriber(root),
            DataRemovalPrompt = ReadDataRemovalPrompt(root),
            Parameters = ReadParameters(root),
        };
    }

    /// <summary>
    /// Reads a map from parameter name to description. Absent or null gives an empty map. For
    /// example, {"region": "Deployment region"} maps region to that text, and {"region": ""} fails
    /// with "$.parameters.region requires a nonblank string."
    /// </summary>
    private static ImmutableDictionary<string, string> ReadParameters(JsonElement root)
    {
        if (Optional(root, "parameters") is not { } value)
        {
            return ImmutableDictionary<string, string>.Empty;
        }
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Error("$.parameters", "requires an object of parameter names and descriptions");
        }
        // Ordinal keys. Add cannot meet a duplicate name, because the parser already rejected
        // duplicate properties.
        var builder = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            var location = $"$.parameters.{property.Name}";
            // Blank names are reported at "$.parameters", because a blank name gives no useful
            // path segment.
            if (string.IsNullOrWhiteSpace(property.Name))
            {
                throw Error("$.parameters", "requires nonblank parameter names");
            }
            builder.Add(property.Name, Nonblank(property.Value, location));
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Reads id, name and version in that order, so a missing id is reported before a missing name.
    /// The settings are read after the id check passes.
    /// </summary>
    private static (string Id, string Name, string Version, PluginSettingsDefinition Settings) ReadIdentity(JsonElement root)
    {
        var id = Text(root, "id", "$");
        var name = Text(root, "name", "$");
        var version = Text(root, "version", "$");
        // The id must pass PluginIdSyntax.IsValid. The error text describes that rule as
        // non-reserved, lowercase and dot-separated.
        if (!PluginIdSyntax.IsValid(id))
        {
            throw Error("$.id", "requires a non-reserved lowercase dot-separated plugin ID");
        }
        // PluginVersion.Parse is called only so that it can throw. Its result is discarded and the
        // raw version text is what the manifest keeps.
        _ = PluginVersion.Parse(version);
        // Each setting goes through ReadSetting with a location such as "$.settings[0]".
        var settings = Array(root, "settings", "$", ReadSetting);
        var definition = new PluginSettingsDefinition(id, name, settings);
        // The definition is passed through SettingValidation.Freeze before it is returned.
        return (id, name, version, SettingValidation.Freeze(definition));
    }

    /// <summary>
    /// Publish declarations must be unique by their Relative value. The token is passed down so
    /// that long schema validation can stop early.
    /// </summary>
    private static ImmutableArray<BusTopicDeclaration> ReadPublishes(JsonElement root, CancellationToken cancellationToken)
    {
        return Unique(
            Array<BusTopicDeclaration>(root, "publishes", "$", (element, location) => ReadPublish(element, location, cancellationToken)),
            static item => item.Relative, "$.publishes");
    }

    private static ImmutableArray<string> ReadComposerNamespaces(JsonElement root)
    {
        // A built-in command is never registered, so a namespace that named one would always lose — a
        // declaration that cannot take effect, refused where it is declared rather than dead on arrival.
        return Unique(
            Array(root, "composerNamespaces", "$", static (element, location) =>
            {
                // The value is checked for shape first and then for a built-in clash. A malformed
                // value is therefore never reported as a built-in name.
                var value = Nonblank(element, location);
                if (!ComposerNamespaces.IsValid(value))
                {
                    throw Error(location, "requires a lowercase word of letters, digits and hyphens");
                }
                if (ComposerNamespaces.IsBuiltIn(value))
                {
                    throw Error(location, $"names the built-in composer command /{value}");
                }
                return value;
            }),
            static value => value, "$.composerNamespaces");
    }

    /// <summary>
    /// Absent or null "encryption" means no subscription. When present, it must be an object with
    /// only "subscribe", and that field is required. For example, {"encryption": {}} fails with
    /// "$.encryption.subscribe is required."
    /// </summary>
    private static bool ReadEncryptionSubscriber(JsonElement root)
    {
        if (Optional(root, "encryption") is not { } value)
        {
            return false;
        }
        Object(value, "$.encryption", "subscribe");
        var subscribe = Required(value, "subscribe", "$.encryption");
        // Only JSON true or false is accepted. The string "true" and the number 1 are rejected.
        if (subscribe.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Error("$.encryption.subscribe", "requires true or false");
        }
        return subscribe.GetBoolean();
    }

    /// <summary>
    /// Absent or null gives no prompt. When present, the object must contain a nonblank prompt and
    /// nothing else.
    /// </summary>
    private static string? ReadDataRemovalPrompt(JsonElement root)
    {
        if (Optional(root, "dataRemoval") is not { } value)
        {
            return null;
        }
        Object(value, "$.dataRemoval", "prompt");
        return Text(value, "prompt", "$.dataRemoval");
    }

    /// <summary>
    /// Secret keys must be distinct under ordinal comparison, so "Token" and "token" count as two
    /// keys.
    /// </summary>
    private static ImmutableArray<SecretDeclaration> ReadSecrets(JsonElement root)
        => Unique(Array(root, "secrets", "$", ReadSecret), static item => item.Key, "$.secrets");

    private static ImmutableArray<AccountDeclaration> ReadAccounts(JsonElement root)
        => Unique(Array(root, "accounts", "$", ReadAccount), static item => item.Key, "$.accounts");

    /// <summary>
    /// Reads one account: key, provider, displayName, shortDescription and scope are required, and
    /// scopes and group are optional.
    /// </summary>
    private static AccountDeclaration ReadAccount(JsonElement element, string location)
    {
        Object(element, location, "key", "provider", "scopes", "scope", "displayName", "shortDescription", "group");
        // scopes is an optional array of distinct nonblank strings. When it is absent, the array
        // is empty.
        var scopes = Unique(Array(element, "scopes", location, Nonblank), static value => value, $"{location}.scopes");
        // The same three scope words as settings use, mapped here by hand onto SettingScope.
        var scope = Text(element, "scope", location) switch
        {
            "user" => SettingScope.User,
            "project" => SettingScope.Project,
            "user-and-project" => SettingScope.UserAndProject,
            _ => throw Error($"{location}.scope", "requires user, project or user-and-project"),
        };
        return new AccountDeclaration(Text(element, "key", location), Text(element, "provider", location), scopes, scope, Text(element, "displayName", location), Text(element, "shortDescription", location))
        {
            Group = OptionalText(element, "group", location),
        };
    }

    /// <summary>
    /// Roles are unique by id. Each role has a major.minor contract version and may have a store
    /// engine.
    /// </summary>
    private static ImmutableArray<PluginRoleDeclaration> ReadRoles(JsonElement root)
        => Unique(Array(root, "roles", "$", (element, location) =>
        {
            Object(element, location, "id", "contractVersion", "storeEngine");
            var id = Text(element, "id", location);
            var storeEngine = OptionalText(element, "storeEngine", location);
            // storeEngine is accepted only when the role id is exactly core.session-store. Its
            // syntax is then checked with the same rule used for service export IDs.
            if (storeEngine is not null)
            {
                if (id != "core.session-store")
                {
                    throw Error($"{location}.storeEngine", "is only valid on core.session-store");
                }
                try
                {
                    PluginServiceExportDeclaration.ValidateId(storeEngine);
                }
                catch (ArgumentException)
                {
                    // The original message is replaced by the rule as it applies to this field.
                    throw Error($"{location}.storeEngine", "requires lowercase letters, digits, dots and hyphens, starting with a letter");
                }
            }
            return new PluginRoleDeclaration(id, ContractVersion(Text(element, "contractVersion", location), $"{location}.contractVersion")) { StoreEngine = storeEngine };
        }), static item => item.Id, "$.roles");

    /// <summary>
    /// A profile has a name, role allocations unique by role, and entries unique by plugin id.
    /// Profiles themselves must have distinct names.
    /// </summary>
    private static ImmutableArray<ShippedProfile> ReadProfiles(JsonElement root)
        => Unique(Array(root, "profiles", "$", (element, location) =>
        {
            Object(element, location, "name", "roles", "entries");
            var roles = Unique(Array(element, "roles", location, (allocation, path) =>
            {
                Object(allocation, path, "role", "pluginId");
                return new ShippedProfileRole(Text(allocation, "role", path), ProfilePluginId(allocation, path));
            }), static item => item.Role, $"{location}.roles");
            var entries = Unique(Array(element, "entries", location, (entry, path) =>
            {
                Object(entry, path, "pluginId", "kind", "enabled");
                // Profile entry kinds are capitalized ("Plugin", "Extension"), unlike the
                // lowercase root kind. Anything else fails through OneOf.
                var kind = OneOf(Text(entry, "kind", path), $"{path}.kind", "Plugin", "Extension") == "Plugin" ? FeatureKind.Plugin : FeatureKind.Extension;
                var enabled = Required(entry, "enabled", path);
                // The plugin id is checked before enabled, so when both are wrong the plugin id
                // error is the one reported.
                var pluginId = ProfilePluginId(entry, path);
                if (enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw Error($"{path}.enabled", "requires true or false");
                }
                return new ShippedProfileEntry(pluginId, kind, enabled.GetBoolean());
            }), static item => item.PluginId, $"{location}.entries");
            // The name is read last, so errors in roles or entries are reported before a missing
            // name.
            return new ShippedProfile(Text(element, "name", location), roles, entries);
        }), static item => item.Name, "$.profiles");

    /// <summary>
    /// Reads a required pluginId and applies the same syntax rule as the manifest's own id.
    /// </summary>
    private static string ProfilePluginId(JsonElement element, string location)
    {
        var value = Text(element, "pluginId", location);
        if (!PluginIdSyntax.IsValid(value))
        {
            throw Error($"{location}.pluginId", "requires a non-reserved lowercase dot-separated plugin ID");
        }
        return value;
    }

    /// <summary>
    /// Serves both the root ("$") and each dependency. Unlike Optional, an explicit null counts as
    /// present and fails the string check.
    /// </summary>
    private static string? ReadPluginRole(JsonElement element, string location)
    {
        if (!element.TryGetProperty("pluginRole", out var value))
        {
            return null;
        }
        if (value.ValueKind != JsonValueKind.String || !PluginRoles.IsValid(value.GetString()))
        {
            throw Error($"{location}.pluginRole", "requires a plugin role name");
        }
        return value.GetString();
    }

    /// <summary>The shape invariants of one dependency; <see cref="PluginDependencyDeclaration.Validate(string)" /> adds the ID rule.</summary>
    private static ImmutableArray<PluginDependencyDeclaration> ReadDependencies(JsonElement root, string ownerId, FeatureKind kind)
        => Unique(Array(root, "dependencies", "$", (element, location) =>
        {
            // Only plugin dependencies may name a role, a plugin role, imports or services. An
            // extension dependency can name only an id with a required flag and version bounds.
            Object(element, location, kind == FeatureKind.Plugin
                ? new[] { "id", "role", "pluginRole", "required", "minVersion", "maxVersionExclusive", "imports", "services" }
                : new[] { "id", "required", "minVersion", "maxVersionExclusive" });
            // A dependency is required unless "required" is given as false.
            var required = true;
            if (element.TryGetProperty("required", out var value))
            {
                if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw Error($"{location}.required", "requires a boolean");
                }
                required = value.GetBoolean();
            }
            var targetId = OptionalText(element, "id", location);
            var role = OptionalText(element, "role", location);
            var pluginRole = ReadPluginRole(element, location);
            // Counts how many targets are named. For example, {"id": "a.b", "role": "x"} gives 2
            // and is rejected, and exactly one target passes both checks.
            if ((targetId is not null ? 1 : 0) + (role is not null ? 1 : 0) + (pluginRole is not null ? 1 : 0) > 1)
            {
                throw Error(location, "names more than one of a plugin, a role and a plugin role");
            }
            if (targetId is null && role is null && pluginRole is null)
            {
                throw Error(location, "names neither a plugin nor a role nor a plugin role");
            }
            // The version bounds are read as raw text. Their format is left to Validate, which
            // runs below.
            var dependency = new PluginDependencyDeclaration(targetId, required,
                Optional(element, "minVersion") is not null ? Text(element, "minVersion", location) : null,
                Optional(element, "maxVersionExclusive") is not null ? Text(element, "maxVersionExclusive", location) : null)
            {
                Imports = Strings(element, "imports", location),
                Services = Strings(element, "services", location),
                Role = role,
                PluginRole = pluginRole,
            };
            // Validate receives the owner id. Its ArgumentException or FormatException is rethrown
            // at this dependency's location with the same message.
            try { dependency.Validate(ownerId); }
            catch (Exception exception) when (exception is ArgumentException or FormatException)
            {
                throw Error(location, exception.Message);
            }
            return dependency;
        }), static item => item.DeclaredId, "$.dependencies");

    /// <summary>A typed cross-plugin function. Only the ID's syntax is checked here.</summary>
    private static ImmutableArray<PluginServiceExportDeclaration> ReadServiceExports(JsonElement root)
        => Unique(Array(root, "serviceExports", "$", (element, location) =>
        {
            Object(element, location, "id", "contract");
            // The declaration is built before its id is checked, so the same id value is both
            // stored and validated.
            var export = new PluginServiceExportDeclaration(Text(element, "id", location), Text(element, "contract", location));
            try { PluginServiceExportDeclaration.ValidateId(export.Id); }
            catch (ArgumentException exception) { throw Error($"{location}.id", exception.Message); }
            return export;
        }), static item => item.Id, "$.serviceExports");

    /// <summary>
    /// Reads the optional list of managed assembly paths to export.
    /// </summary>
    private static ImmutableArray<string> ReadExports(JsonElement root)
    {
        var values = Array(root, "exports", "$", static (element, location) =>
        {
            if (element.ValueKind != JsonValueKind.String)
            {
                throw Error(location, "requires a managed assembly path");
            }
            var value = element.GetString()!;
            // The suffix test ignores case, so "lib/Foo.DLL" passes. The file is not opened.
            if (!value.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                throw Error(location, "requires a managed DLL path");
            }
            return value;
        });
        try
        {
            // All paths are normalized together. Any ArgumentException from that step is reported
            // at "$.exports" without an element index.
            return ImmutableCollectionsMarshal.AsImmutableArray(PluginPackagePath.NormalizeFiles(values).ToArray());
        }
        catch (ArgumentException exception)
        {
            throw Error("$.exports", exception.Message);
        }
    }

    /// <summary>
    /// A secret needs a key, a display name and a short description; group is the only optional
    /// field.
    /// </summary>
    private static SecretDeclaration ReadSecret(JsonElement element, string location)
    {
        Object(element, location, "key", "displayName", "shortDescription", "group");
        return new SecretDeclaration(Text(element, "key", location), Text(element, "displayName", location), Text(element, "shortDescription", location))
        {
            Group = OptionalText(element, "group", location),
        };
    }

    /// <summary>
    /// Defaults are failTurnOnError true and timeoutSeconds 30.
    /// </summary>
    private static TurnContextDeclaration ReadTurnContext(JsonElement element)
    {
        Object(element, "$.turnContext", "handlerId", "failTurnOnError", "timeoutSeconds");
        var fail = true;
        if (Optional(element, "failTurnOnError") is { } failValue)
        {
            if (failValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw Error("$.turnContext.failTurnOnError", "requires a boolean");
            }
            fail = failValue.GetBoolean();
        }
        var timeout = 30;
        // TryGetInt32 writes straight into timeout. The short circuit keeps 30 when the property
        // is absent. For example, 45 gives 45, while 4000 or 2.5 fails.
        if (Optional(element, "timeoutSeconds") is { } timeoutValue
            && (timeoutValue.ValueKind != JsonValueKind.Number || !timeoutValue.TryGetInt32(out timeout) || timeout is < 1 or > 3600))
        {
            throw Error("$.turnContext.timeoutSeconds", "requires whole seconds from 1 to 3600");
        }
        // handlerId is read last, so invalid optional fields are reported first.
        return new TurnContextDeclaration(Text(element, "handlerId", "$.turnContext"), fail, timeout);
    }

    /// <summary>
    /// Reads one published bus topic from topic, event and schema segments, a description, an
    /// optional lifetime and an optional JSON Schema.
    /// </summary>
    private static BusTopicDeclaration ReadPublish(JsonElement element, string location, CancellationToken cancellationToken)
    {
        Object(element, location, "topic", "event", "schema", "description", "messageLifetimeSeconds", "jsonSchema");
        // Each segment must pass BusTopics.IsSegment. The error names the exact property that
        // failed.
        string Segment(string property)
        {
            var value = Text(element, property, location);
            if (!BusTopics.IsSegment(value))
            {
                throw Error($"{location}.{property}", "requires a lowercase kebab-case segment");
            }
            return value;
        }
        var topic = Segment("topic");
        var eventName = Segment("event");
        var schema = Segment("schema");
        var jsonSchema = Optional(element, "jsonSchema");
        // A built-in format forbids its own jsonSchema. Any other schema name requires a JSON
        // Schema object or boolean, which is then validated. An absent or null jsonSchema fails
        // the second branch.
        if (BusTopics.BuiltInFormats.Contains(schema))
        {
            if (jsonSchema is not null)
            {
                throw Error($"{location}.jsonSchema", $"is not allowed for the built-in {schema} format");
            }
        }
        else if (jsonSchema is not { ValueKind: JsonValueKind.Object or JsonValueKind.True or JsonValueKind.False })
        {
            throw Error($"{location}.jsonSchema", "requires a JSON Schema object or boolean for a declared schema");
        }
        else
        {
            ValidateToolSchema(jsonSchema.Value, $"{location}.jsonSchema", cancellationToken);
        }
        // The default lifetime applies when messageLifetimeSeconds is absent or null.
        var lifetime = BusTopics.DefaultLifetime;
        // The first branch throws for a non-number, a non-integer, or a value outside 1 to 86400.
        // The second branch runs only for a valid value. For example, 3600 becomes a one-hour
        // TimeSpan.
        if (Optional(element, "messageLifetimeSeconds") is { } seconds
            && (seconds.ValueKind != JsonValueKind.Number || !seconds.TryGetInt32(out var value) || value is < 1 or > 86_400))
        {
            throw Error($"{location}.messageLifetimeSeconds", "requires whole seconds from 1 to 86400");
        }
        else if (Optional(element, "messageLifetimeSeconds") is { } lifetimeValue)
        {
            lifetime = TimeSpan.FromSeconds(lifetimeValue.GetInt32());
        }
        // The schema is cloned because the JsonDocument is disposed when ReadAsync returns.
        return new BusTopicDeclaration(topic, eventName, schema, Text(element, "description", location), jsonSchema?.Clone(), lifetime);
    }

    /// <summary>
    /// Parses a contract version without relying on Version.TryParse alone, which would also accept
    /// other forms.
    /// </summary>
    private static Version ContractVersion(string text, string location, bool allowPatch = false)
    {
        var parts = text.Split('.');
        // && binds tighter than ||. The text fails if it has the wrong number of parts, if any
        // part is empty, non-digit or has a leading zero, or if TryParse fails. For example, "1.2"
        // passes, "1.02" and "v1.2" fail, "1.2.3" passes only with allowPatch, and "99999999999.0"
        // fails in TryParse.
        if (parts.Length != 2 && (!allowPatch || parts.Length != 3)
            || parts.Any(part => part.Length == 0 || !part.All(char.IsAsciiDigit) || (part.Length > 1 && part[0] == '0'))
            || !Version.TryParse(text, out var version))
        {
            throw Error(location, allowPatch ? "requires major.minor or major.minor.patch" : "requires major.minor");
        }
        return version;
    }

    /// <summary>
    /// Checks the setting with located messages first, then deserializes it with SettingOptions.
    /// </summary>
    private static SettingDefinition ReadSetting(JsonElement element, string location)
    {
        Object(element, location, "key", "type", "scope", "defaultValue", "displayName", "shortDescription", "constraints", "sources", "unit", "group", "visibleWhen");
        // The allowed types are listed again here so a bad value gets a located message before
        // deserialization.
        var type = OneOf(Text(element, "type", location), $"{location}.type", "boolean", "integer", "number", "string", "choice", "string-list", "choice-list", "structured", "model", "model-list");
        // Only checked here. The deserializer maps the scope value itself.
        OneOf(Text(element, "scope", location), $"{location}.scope", "user", "project", "user-and-project");
        // The structured shape is checked before deserialization, so its problems get specific
        // located messages.
        if (type == "structured")
        {
            CheckStructuredSetting(element, location);
        }
        if (OptionalText(element, "group", location) is not null && type == "structured")
        {
            throw Error($"{location}.group", "is not allowed on a structured setting");
        }
        // Sources are allowed only on structured settings; CheckSourceFields enforces that, along
        // with their shape.
        if (Optional(element, "sources") is { } sources)
        {
            CheckSourceFields(sources, type, $"{location}.sources");
        }
        var definition = JsonSerializer.Deserialize<SettingDefinition>(element, SettingOptions) ?? throw Error(location, "requires a setting");
        // A problem with a non-negative index is located inside that source. For example, index 1
        // and path "pointer" gives "$.settings[0].sources[1].pointer". A negative index points at
        // the sources array itself.
        if (SettingSources.Problem(definition) is var (index, path, reason))
        {
            throw Error(index >= 0 ? $"{location}.sources[{index}]{(path.Length == 0 ? "" : "." + path)}" : $"{location}.sources", reason);
        }
        return definition;
    }

    /// <summary>The source fields a JSON deserializer cannot themselves reject with a located, named reason.</summary>
    private static void CheckSourceFields(JsonElement sources, string type, string location)
    {
        // The type is checked first, so sources on a non-structured setting are reported even when
        // they are also malformed.
        if (type != "structured")
        {
            throw Error(location, "is allowed only on a structured setting");
        }
        if (sources.ValueKind != JsonValueKind.Array)
        {
            throw Error(location, "requires an array");
        }
        var index = 0;
        foreach (var source in sources.EnumerateArray())
        {
            // The index is incremented as the location is built, so the first source is "[0]".
            var sourceLocation = $"{location}[{index++}]";
            Object(source, sourceLocation, "id", "level", "path", "pointer", "displayName", "itemSchema", "keyPattern");
            // These reads only check presence and nonblank text; their values are discarded.
            Text(source, "id", sourceLocation);
            OneOf(Text(source, "level", sourceLocation), $"{sourceLocation}.level", "user", "project");
            Text(source, "path", sourceLocation);
            Text(source, "pointer", sourceLocation);
            Text(source, "displayName", sourceLocation);
            if (Optional(source, "itemSchema") is { } itemSchema)
            {
                // CancellationToken.None is passed because ReadSetting has no token to forward.
                try { ToolSchemas.Validate(itemSchema, CancellationToken.None); }
                catch (InvalidDataException exception) { throw Error($"{sourceLocation}.itemSchema", "requires a self-contained JSON Schema: " + exception.Message); }
            }
            if (OptionalText(source, "keyPattern", sourceLocation) is { } pattern)
            {
                // The Regex is built only so that invalid syntax throws. For example, "[a-" is
                // rejected.
                try { _ = new System.Text.RegularExpressions.Regex(pattern); }
                catch (ArgumentException exception)
                {
                    throw Error($"{sourceLocation}.keyPattern", "requires a valid regular expression: " + exception.Message);
                }
            }
        }
    }

    /// <summary>The closed structured setting shape: an empty JSON-object default and structured constraints whose item JSON Schema is
    /// self-contained.</summary>
    private static void CheckStructuredSetting(JsonElement element, string location)
    {
        // The default must be exactly {}. A structured setting with any member in its default is
        // rejected.
        var defaultValue = Required(element, "defaultValue", location);
        if (defaultValue.ValueKind != JsonValueKind.Object || defaultValue.EnumerateObject().Any())
        {
            throw Error($"{location}.defaultValue", "requires the empty object {} for a structured setting");
        }
        if (Optional(element, "constraints") is not { } constraintsElement)
        {
            throw Error($"{location}.constraints", "requires structured constraints for a structured setting");
        }
        // Constraints must be an object whose kind is the string "structured". Any other kind is
        // reported at constraints.kind.
        if (constraintsElement.ValueKind != JsonValueKind.Object || !constraintsElement.TryGetProperty("kind", out var kind)
            || kind.ValueKind != JsonValueKind.String || kind.GetString() != "structured")
        {
            throw Error($"{location}.constraints.kind", "requires structured for a structured setting");
        }
        var itemSchema = Required(constraintsElement, "itemSchema", $"{location}.constraints");
        try { ToolSchemas.Validate(itemSchema, CancellationToken.None); }
        catch (InvalidDataException exception) { throw Error($"{location}.constraints.itemSchema", "requires a self-contained JSON Schema: " + exception.Message); }
        // keyPattern is checked here only when it is a string. Other kinds are left to the
        // deserializer.
        if (constraintsElement.TryGetProperty("keyPattern", out var pattern) && pattern.ValueKind == JsonValueKind.String)
        {
            try { _ = new System.Text.RegularExpressions.Regex(pattern.GetString()!); }
            catch (ArgumentException exception)
            {
                throw Error($"{location}.constraints.keyPattern", "requires a valid regular expression: " + exception.Message);
            }
        }
        // maximumItems is checked only when it is a number, and it must fit an Int32 and be at
        // least 0. For example, 0 passes, while -1 and 2.5 fail.
        if (constraintsElement.TryGetProperty("maximumItems", out var maximum) && maximum.ValueKind == JsonValueKind.Number)
        {
            if (!maximum.TryGetInt32(out var bound) || bound < 0)
            {
                throw Error($"{location}.constraints.maximumItems", "requires a non-negative item count");
            }
        }
    }

    /// <summary>
    /// Only plugins reach this check. The error points at the first structured setting. For
    /// example, if settings[3] is structured and no surface has a settings-page attachment, the
    /// error is located at "$.settings[3]".
    /// </summary>
    private static void CheckStructuredSettingsPage(PluginSettingsDefinition definition, ImmutableArray<PluginSurfaceDeclaration> surfaces)
    {
        var structured = definition.Settings.ToList().FindIndex(setting => setting.Type == SettingValueType.Structured);
        if (structured < 0)
        {
            return;
        }
        // Any settings-page attachment on any surface is enough.
        if (surfaces.Any(surface => surface.StartupAttachments.Any(PluginSettingsPageSurface.Targets)))
        {
            return;
        }
        throw Error($"$.settings[{structured}]", "is a structured setting, which requires a surface with a settings-page attachment");
    }

    private static PluginCommandDeclaration ReadCommand(JsonElement element, string location)
    {
        Object(element, location, "id", "displayName", "description");
        return new PluginCommandDeclaration(Text(element, "id", location), Text(element, "displayName", location), Text(element, "description", location));
    }

    /// <summary>
    /// Tool sources are unique by id. A tool source's managedIn must name a surface of this
    /// manifest that has a settings-page attachment.
    /// </summary>
    private static ImmutableArray<PluginToolSourceDeclaration> ReadToolSources(JsonElement root, ImmutableArray<PluginSurfaceDeclaration> surfaces)
    {
        var sources = Unique(Array(root, "toolSources", "$", ReadToolSource), static item => item.Id, "$.toolSources");
        for (var index = 0; index < sources.Length; index++)
        {
            var managedIn = sources[index].ManagedIn;
            if (managedIn is null)
            {
                continue;
            }
            // Unique keeps the array order, so index still matches the position in the JSON array.
            var location = $"$.toolSources[{index}].managedIn";
            var surface = surfaces.FirstOrDefault(candidate => candidate.Id == managedIn)
                ?? throw Error(location, "names no surface of this manifest: " + managedIn);
            if (!surface.StartupAttachments.Any(PluginSettingsPageSurface.Targets))
            {
                throw Error(location, $"names surface {managedIn}, which has no settings-page attachment");
            }
        }
        return sources;
    }

    /// <summary>
    /// runtimeTools defaults to false. A runtime-tools source may not list tools, but an empty
    /// tools array is allowed.
    /// </summary>
    private static PluginToolSourceDeclaration ReadToolSource(JsonElement element, string location)
    {
        Object(element, location, "id", "displayName", "description", "managedIn", "tools", "runtimeTools");
        var runtimeTools = false;
        if (Optional(element, "runtimeTools") is { } runtimeElement)
        {
            if (runtimeElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw Error($"{location}.runtimeTools", "requires a boolean");
            }
            runtimeTools = runtimeElement.GetBoolean();
        }
        var requestedTools = Unique(Strings(element, "tools", location), static value => value, $"{location}.tools");
        if (runtimeTools && !requestedTools.IsEmpty)
        {
            throw Error($"{location}.tools", "is not allowed on a runtime-tools source");
        }
        return new PluginToolSourceDeclaration(
            Text(element, "id", location), Text(element, "displayName", location), Text(element, "description", location))
        {
            ManagedIn = OptionalText(element, "managedIn", location),
            Tools = requestedTools,
            RuntimeTools = runtimeTools,
        };
    }

    /// <summary>
    /// Every attachment that targets a settings page must carry exactly the one tag from
    /// PluginSettingsPageSurface.TagFor for this plugin and surface. For example, two tags on the
    /// second attachment fail at "$.surfaces[0].startupAttachments[1].target.tags".
    /// </summary>
    private static void CheckSettingsPages(string pluginId, ImmutableArray<PluginSurfaceDeclaration> surfaces)
    {
        for (var surfaceIndex = 0; surfaceIndex < surfaces.Length; surfaceIndex++)
        {
            var attachments = surfaces[surfaceIndex].StartupAttachments;
            var tag = PluginSettingsPageSurface.TagFor(pluginId, surfaces[surfaceIndex].Id);
            for (var attachmentIndex = 0; attachmentIndex < attachments.Length; attachmentIndex++)
            {
                var attachment = attachments[attachmentIndex];
                if (PluginSettingsPageSurface.Targets(attachment) && (attachment.Target.Tags.Length != 1 || attachment.Target.Tags[0] != tag))
                {
                    throw Error($"$.surfaces[{surfaceIndex}].startupAttachments[{attachmentIndex}].target.tags", $"requires exactly the one tag {tag} for a settings-page attachment");
                }
            }
        }
    }

    /// <summary>
    /// A tool has a required object input schema, an optional object or boolean output schema, an
    /// effect, an optional sequential flag and an optional primary input.
    /// </summary>
    private static PluginToolDeclaration ReadTool(JsonElement element, string location, CancellationToken cancellationToken)
    {
        Object(element, location, "id", "description", "inputSchema", "outputSchema", "effect", "requiresSequentialExecution", "primaryInput");
        var input = Required(element, "inputSchema", location);
        if (input.ValueKind != JsonValueKind.Object)
        {
            throw Error($"{location}.inputSchema", "requires a schema object");
        }
        var output = Optional(element, "outputSchema");
        // A null output schema counts as absent, because Optional returns null for it.
        if (output is { ValueKind: not JsonValueKind.Object and not JsonValueKind.True and not JsonValueKind.False })
        {
            throw Error($"{location}.outputSchema", "requires a JSON Schema object or boolean");
        }
        // The kinds are checked first so that an error names the shape before the validator looks
        // at the content.
        ValidateToolSchema(input, $"{location}.inputSchema", cancellationToken);
        if (output is not null)
        {
            ValidateToolSchema(output.Value, $"{location}.outputSchema", cancellationToken);
        }
        var sequential = Optional(element, "requiresSequentialExecution");
        if (sequential is { ValueKind: not (JsonValueKind.True or JsonValueKind.False) })
        {
            throw Error($"{location}.requiresSequentialExecution", "requires a boolean");
        }
        // This variable holds the tool's id and is passed as the first constructor argument.
        var description = Text(element, "id", location);
        var toolDescription = Text(element, "description", location);
        // Clones keep the schemas usable after the JsonDocument is disposed.
        var schema = input.Clone();
        var outputSchema = output?.Clone();
        // OneOf has already limited effect to the three listed values, so the final arm cannot be
        // reached.
        var effect = OneOf(Text(element, "effect", location), $"{location}.effect", "read-only", "writes", "executes") switch
        {
            "read-only" => ToolEffect.ReadOnly,
            "writes" => ToolEffect.Writes,
            "executes" => ToolEffect.Executes,
            _ => throw new System.Diagnostics.UnreachableException(),
        };
        var primaryInput = Optional(element, "primaryInput") is { } primaryInputValue
            ? ReadPrimaryInput(primaryInputValue, location + ".primaryInput") : null;
        return new PluginToolDeclaration(
            description,
            toolDescription,
            schema,
            outputSchema,
            effect,
            sequential is { ValueKind: JsonValueKind.True },
            primaryInput);
    }

    /// <summary>
    /// kind must be "path" or "command". pointer must be a string accepted by
    /// PrimaryInputPointers.IsValid.
    /// </summary>
    private static PrimaryInputDeclaration ReadPrimaryInput(JsonElement element, string location)
    {
        Object(element, location, "kind", "pointer");
        var kind = OneOf(Text(element, "kind", location), $"{location}.kind", "path", "command") == "path"
            ? PrimaryInputKind.Path : PrimaryInputKind.Command;
        var pointerElement = Required(element, "pointer", location);
        if (pointerElement.ValueKind != JsonValueKind.String || !PrimaryInputPointers.IsValid(pointerElement.GetString()))
        {
            throw Error($"{location}.pointer", "requires a JSON Pointer");
        }
        return new PrimaryInputDeclaration(kind, pointerElement.GetString()!);
    }

    /// <summary>Document problems in a tool schema are the plugin author's, so they surface as plugin errors.</summary>
    private static void ValidateToolSchema(JsonElement schema, string location, CancellationToken cancellationToken)
    {
        try
        {
            ToolSchemas.Validate(schema, cancellationToken);
        }
        catch (InvalidDataException exception)
        {
            // The validator's message is prefixed with the schema's location, and the original
            // exception is kept as the inner exception. Other exception types, including
            // cancellation, pass through unchanged.
            throw new InvalidDataException($"{location}: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Reads one surface: presence, placement and startup attachments decide which combinations are
    /// allowed. navigation and tabless are optional settings.
    /// </summary>
    private static PluginSurfaceDeclaration ReadSurface(JsonElement element, string location)
    {
        Object(element, location, "id", "displayName", "icon", "scope", "presence", "placement", "navigation", "startupAttachments", "tabless");
        var presence = OneOf(Text(element, "presence", location), $"{location}.presence", "persistent", "invoked");
        // placement can be any nonblank text; only navigation below checks it against particular
        // values.
        var placement = OptionalText(element, "placement", location);
        var attachments = Unique(Array(element, "startupAttachments", location, ReadAttachment), static item => item.Id, $"{location}.startupAttachments");
        // An invoked surface cannot have startup attachments. A persistent surface needs a
        // placement, at least one attachment, or both.
        if (presence == "invoked" && !attachments.IsEmpty)
        {
            throw Error(location, "invoked surfaces cannot reserve startup attachments");
        }
        if (presence == "persistent" && placement is null && attachments.IsEmpty)
        {
            throw Error(location, "persistent surfaces require a placement or startup attachments");
        }
        var navigation = OptionalText(element, "navigation", location);
        // navigation requires one of the three panel placements, so navigation without a placement
        // is rejected.
        if (navigation is not null && placement is not ("right-panel" or "bottom-panel" or "left-panel"))
        {
            throw Error($"{location}.navigation", "navigation applies only to right-panel, bottom-panel and left-panel surfaces");
        }
        // Without navigation, the default is FollowSelectedContext. For example,
        // "retain-invocation" on a "right-panel" surface gives RetainInvocation.
        var panelNavigation = navigation is null
            ? PluginPanelNavigation.FollowSelectedContext
            : OneOf(navigation, $"{location}.navigation", "follow-selected-context", "retain-invocation") == "retain-invocation"
                ? PluginPanelNavigation.RetainInvocation : PluginPanelNavigation.FollowSelectedContext;
        var tabless = false;
        if (Optional(element, "tabless") is { } disclosure)
        {
            if (disclosure.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw Error($"{location}.tabless", "requires a boolean");
            }
            tabless = disclosure.GetBoolean();
        }
        // scope must be application, project or session. icon is optional.
        return new PluginSurfaceDeclaration(Text(element, "id", location), Text(element, "displayName", location), OptionalText(element, "icon", location), OneOf(Text(element, "scope", location), $"{location}.scope", "application", "project", "session"), presence, placement, attachments, panelNavigation) { Tabless = tabless };
    }

    private static PluginStartupAttachment ReadAttachment(JsonElement element, string location)
    {
        Object(element, location, "id", "target", "presentation", "placeholder");
        // Both target and placeholder are required before either is checked.
        var targetElement = Required(element, "target", location);
        var placeholderElement = Required(element, "placeholder", location);
        var targetLocation = location + ".target";
        if (targetElement.ValueKind != JsonValueKind.Object)
        {
            throw Error(targetLocation, "requires a target query object");
        }
        Object(targetElement, targetLocation, "name", "tags");
        var name = OptionalText(targetElement, "name", targetLocation);
        // Strings would turn a missing tags field into an empty array, so Required makes tags
        // mandatory here.
        if (Required(targetElement, "tags", targetLocation).ValueKind != JsonValueKind.Array)
        {
            throw Error(targetLocation + ".tags", "requires an array");
        }
        var tags = Strings(targetElement, "tags", targetLocation);
        try
        {
            // PluginTargetQuerySyntax.ValidateSemantic checks the name and tags together. Its
            // message is reported at the target's location.
            PluginTargetQuerySyntax.ValidateSemantic(name, tags);
        }
        catch (ArgumentException exception)
        {
            throw Error(targetLocation, exception.Message);
        }
        Object(placeholderElement, location + ".placeholder", "width", "height");
        var widthElement = Required(placeholderElement, "width", location + ".placeholder");
        // Only the exact string "fill" gives a null width. Any other string reaches Positive and
        // fails. For example, width "fill" and height 48 give (null, 48).
        var width = widthElement.ValueKind == JsonValueKind.String && widthElement.GetString() == "fill"
            ? (double?)null
            : Positive(widthElement, location + ".placeholder.width");
        var height = Positive(Required(placeholderElement, "height", location + ".placeholder"), location + ".placeholder.height");
        return new PluginStartupAttachment(
            Text(element, "id", location),
            new PluginStartupTarget(name, tags),
            OneOf(Text(element, "presentation", location), $"{location}.presentation",
                "anchored", "before", "after", "inside-start", "inside-end"),
            new PluginPlaceholder(width, height));
    }

    /// <summary>
    /// 0 and -5 are rejected, and 0.5 is accepted.
    /// </summary>
    private static double Positive(JsonElement value, string location)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number)
            || double.IsNaN(number) || double.IsInfinity(number) || number <= 0)
        {
            throw Error(location, "requires a positive finite pixel number");
        }
        return number;
    }

    /// <summary>
    /// Comparison is ordinal and case-sensitive. The message lists every choice, e.g.
    /// "$.tools[0].effect must be one of: read-only, writes, executes."
    /// </summary>
    private static string OneOf(string value, string location, params string[] values)
    {
        if (!values.Contains(value, StringComparer.Ordinal))
        {
            throw Error(location, "must be one of: " + string.Join(", ", values));
        }
        return value;
    }

    private static string Path(string value) => PluginPackagePath.Normalize(value);

    /// <summary>
    /// Counts distinct keys under ordinal comparison. For example, keys a, b, a give 2 against a
    /// length of 3, which is rejected. The error names the array, not the repeated item.
    /// </summary>
    private static ImmutableArray<T> Unique<T>(ImmutableArray<T> values, Func<T, string> key, string location)
    {
        if (values.Select(key).Distinct(StringComparer.Ordinal).Count() != values.Length)
        {
            throw Error(location, "contains duplicate local IDs");
        }
        return values;
    }

    /// <summary>
    /// Absent or null gives an empty array. Each element must be a nonblank string.
    /// </summary>
    private static ImmutableArray<string> Strings(JsonElement parent, string property, string location)
        => Array(parent, property, location, static (element, path) => Nonblank(element, path));

    /// <summary>
    /// Absent or null gives an empty array. Each element is read in order with a location such as
    /// "$.commands[0]". AsImmutableArray wraps the newly built array without copying it.
    /// </summary>
    private static ImmutableArray<T> Array<T>(JsonElement parent, string property, string location, Func<JsonElement, string, T> read)
    {
        if (Optional(parent, property) is not { } value)
        {
            return ImmutableArray<T>.Empty;
        }
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw Error($"{location}.{property}", "requires an array");
        }
        return ImmutableCollectionsMarshal.AsImmutableArray(value.EnumerateArray().Select((element, index) => read(element, $"{location}.{property}[{index}]")).ToArray());
    }

    /// <summary>
    /// An explicit JSON null counts the same as a missing property throughout the readers that use
    /// this.
    /// </summary>
    private static JsonElement? Optional(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;

    /// <summary>
    /// A null value is reported as missing, e.g. "$.entry.type is required."
    /// </summary>
    private static JsonElement Required(JsonElement parent, string name, string location)
        => Optional(parent, name) ?? throw Error($"{location}.{name}", "is required");

    private static string Text(JsonElement parent, string name, string location)
        => Nonblank(Required(parent, name, location), $"{location}.{name}");

    private static string? OptionalText(JsonElement parent, string name, string location)
        => Optional(parent, name) is { } value ? Nonblank(value, $"{location}.{name}") : null;

    /// <summary>
    /// Whitespace-only text is rejected. An accepted value is returned untrimmed.
    /// </summary>
    private static string Nonblank(JsonElement value, string location)
    {
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw Error(location, "requires a nonblank string");
        }
        return value.GetString()!;
    }

    /// <summary>
    /// Only rejects unknown names, with ordinal comparison, so "ID" is unknown where "id" is
    /// listed. It does not require any listed field to be present.
    /// </summary>
    private static void Object(JsonElement value, string location, params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Error(location, "requires an object");
        }
        foreach (var property in value.EnumerateObject())
        {
            if (!fields.Contains(property.Name, StringComparer.Ordinal))
            {
                throw Error($"{location}.{property.Name}", "is not a manifest field");
            }
        }
    }

    /// <summary>
    /// Produces messages such as "$.surfaces[1].presence must be one of: persistent, invoked."
    /// </summary>
    private static InvalidDataException Error(string location, string message)
        => new($"{location} {message}.");

    /// <summary>
    /// Walks the whole document recursively. Numbers, booleans and nulls carry no text to check, so
    /// they are skipped.
    /// </summary>
    private static void CheckText(JsonElement value)
    {
        switch (value.ValueKind)
        {
            // Decoding the string is the whole check; the result is discarded.
            case JsonValueKind.String: _ = value.GetString(); break;
            case JsonValueKind.Array: foreach (var item in value.EnumerateArray()) CheckText(item); break;
            case JsonValueKind.Object:
                foreach (var property in value.EnumerateObject())
                {
                    // Reading Name decodes the property name, so a malformed escape in a name
                    // fails in the same way as one in a value.
                    _ = property.Name;
                    CheckText(property.Value);
                }
                break;
        }
    }
}
