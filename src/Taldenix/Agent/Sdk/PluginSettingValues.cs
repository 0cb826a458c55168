using System.Collections.Immutable;
using System.Text.Json;

namespace Taldenix.Agent.Sdk;

/// <summary>A local settings view with staged draft changes.</summary>
public sealed class PluginSettingValues
{
    private readonly Dictionary<string, SettingDefinition> definitions;
    private readonly Dictionary<string, JsonElement> user, project;
    private readonly Dictionary<string, JsonElement?> changes = new(StringComparer.Ordinal);

    /// <summary>Creates a value view for one plugin definition and context.</summary>
    public PluginSettingValues(PluginSettingsDefinition definition, SettingsContext context,
        IReadOnlyDictionary<string, JsonElement> user, IReadOnlyDictionary<string, JsonElement> project)
    {
        ArgumentNullException.ThrowIfNull(definition);
        Definition = definition; Context = context;
        // A duplicate setting key in the definition makes this throw.
        definitions = definition.Settings.ToDictionary(setting => setting.Key, StringComparer.Ordinal);
        this.user = new(user, StringComparer.Ordinal); this.project = new(project, StringComparer.Ordinal);
    }

    /// <summary>The target and cardinality this view is bound to.</summary>
    public SettingsContext Context { get; }
    /// <summary>The registered plugin contract.</summary>
    public PluginSettingsDefinition Definition { get; }
    /// <summary>Currently pending keyed changes; a null entry is a staged clear.</summary>
    public IReadOnlyDictionary<string, JsonElement?> Changes => changes;

    /// <summary>Returns the effective value: draft over stored over declared default.</summary>
    public T Get<T>(string key)
    {
        var definition = Require<T>(key);
        if (definition.Scope == SettingScope.Project)
            _ = Context.ProjectId ?? throw new InvalidOperationException($"Setting '{key}' requires a project.");
        // User-scoped settings skip the project layer, and without a project id there is no
        // project layer to read.
        if (definition.Scope != SettingScope.User && Context.ProjectId is not null &&
            TryRead(key, project, out var local)) return Decode<T>(local);
        // Project-scoped settings never inherit a user value; they fall straight to the declared
        // default.
        if (definition.Scope != SettingScope.Project && TryRead(key, user, out var inherited)) return Decode<T>(inherited);
        return Decode<T>(definition.DefaultValue);
    }

    /// <summary>Stages a replacement of the whole value.</summary>
    public void Set<T>(string key, T value)
    {
        RefuseStructured(Require<T>(key));
        ArgumentNullException.ThrowIfNull(value);
        changes[key] = JsonSerializer.SerializeToElement(value);
    }

    /// <summary>Stages removal of any stored value for this key.</summary>
    public void Clear(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (!definitions.TryGetValue(key, out var definition)) throw new KeyNotFoundException($"Unregistered setting '{key}'.");
        RefuseStructured(definition);
        changes[key] = null;
    }

    /// <summary>Previews and converts a declared default, without storing it.</summary>
    public T Default<T>(string key) => Decode<T>(Require<T>(key).DefaultValue);

    /// <summary>Reports whether the target cardinality has its own value.</summary>
    public bool IsStored(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // This checks only the stored layer for the bound target and ignores pending drafts.
        return (Context.ProjectId is null ? user : project).ContainsKey(key);
    }

    internal IReadOnlyDictionary<string, JsonElement> StoredUser => user;
    internal IReadOnlyDictionary<string, JsonElement> StoredProject => project;
    internal void Change(string key, JsonElement? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (!definitions.TryGetValue(key, out var definition)) throw new KeyNotFoundException($"Unregistered setting '{key}'.");
        RefuseStructured(definition);
        // Cloned on staging so the draft stays readable after the caller's document is disposed.
        changes[key] = value?.Clone();
    }
    internal void AcceptChanges()
    {
        // User-scoped settings always commit to the user store; others go to the project store
        // when a project id is set, otherwise to the user store.
        var target = Context.ProjectId is null ? user : project;
        foreach (var (id, value) in changes)
        {
            var store = definitions[id].Scope == SettingScope.User ? user : target;
            if (value is { } item) store[id] = item.Clone(); else store.Remove(id);
        }
        changes.Clear();
    }

    private bool TryRead(string key, Dictionary<string, JsonElement> stored, out JsonElement value)
    {
        // Drafts only overlay the dictionary this view writes them to (the user store for a
        // user-scoped key), so a staged change for the user store is ignored when reading project
        // values, and vice versa.
        if (ReferenceEquals(stored, Context.ProjectId is null || definitions[key].Scope == SettingScope.User ? user : project)
            && changes.TryGetValue(key, out var draft))
        {
            // A null draft is a staged clear: it reports no value, so the read falls through to
            // the next layer instead of to the stored value.
            value = draft ?? default; return draft is not null;
        }
        return stored.TryGetValue(key, out value);
    }
    private SettingDefinition Require<T>(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (!definitions.TryGetValue(key, out var definition)) throw new KeyNotFoundException($"Unregistered setting '{key}'.");
        // The type must match exactly; for example, an Integer setting must be read as long, and
        // reading it as int throws.
        if (ClrType(definition.Type) != typeof(T)) throw new ArgumentException($"Setting '{key}' requires {ClrType(definition.Type).Name}.", nameof(key));
        return definition;
    }
    private static void RefuseStructured(SettingDefinition setting)
    {
        if (setting.Type == SettingValueType.Structured)
            throw new InvalidOperationException($"Setting '{setting.Key}' is structured; change one item at a time with {nameof(IPluginSettings)}.{nameof(IPluginSettings.ChangeStructuredAsync)}.");
    }
    private static Type ClrType(SettingValueType type) => type switch
    {
        SettingValueType.Boolean => typeof(bool), SettingValueType.Integer => typeof(long), SettingValueType.Number => typeof(double),
        SettingValueType.String or SettingValueType.Choice or SettingValueType.Model => typeof(string),
        SettingValueType.StringList or SettingValueType.ChoiceList or SettingValueType.ModelList => typeof(IReadOnlyList<string>),
        SettingValueType.Structured => typeof(JsonElement), _ => throw new ArgumentOutOfRangeException(nameof(type)),
    };
    /// <summary>
    /// String lists are decoded by hand into a read-only array; a null array item throws, and any
    /// non-array value throws as well.
    /// </summary>
    private static T Decode<T>(JsonElement value) => typeof(T) == typeof(IReadOnlyList<string>)
        ? (T)(object)Array.AsReadOnly(value.EnumerateArray().Select(item => item.GetString()!).ToArray())
        : JsonSerializer.Deserialize<T>(value)!;
}
