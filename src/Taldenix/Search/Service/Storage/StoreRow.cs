/*
 * Holds one result row as column name to value, with names matched ignoring case, and converts a
 * value only when asked for it. Text passes strings through PostgreSqlStoreValues.Decode and
 * formats Guids as "D". Ids accept either a Guid or a parsable string. Any other type throws
 * InvalidCastException naming that type, and Json deserialises the decoded text with the shared
 * search options.
 */
using System.Text.Json;

namespace Taldenix.Search.Service.Storage;

internal sealed class StoreRow : Dictionary<string, object> {
    public StoreRow()
        : base(StringComparer.OrdinalIgnoreCase) {
    }

    internal string Text(string key) {
        return this[key] switch {
            null => null,
            string value => PostgreSqlStoreValues.Decode(value),
            Guid value => value.ToString("D"),
            object value => throw new InvalidCastException(value.GetType().Name)
        };
    }

    internal long Number(string key) {
        return Convert.ToInt64(this[key], System.Globalization.CultureInfo.InvariantCulture);
    }

    internal bool Flag(string key) {
        return (bool)this[key];
    }

    internal Guid Id(string key) {
        // A null column makes .Value throw, so columns that may be null go through OptionalId.
        return OptionalId(key).Value;
    }

    internal Guid? OptionalId(string key) {
        return this[key] switch {
            null => null,
            Guid value => value,
            string value => Guid.Parse(value),
            object value => throw new InvalidCastException(value.GetType().Name)
        };
    }

    internal T Json<T>(string key) {
        string json = Text(key);
        // A null column yields default without calling the deserializer.
        return json is null ? default : JsonSerializer.Deserialize<T>(json, Taldenix.Search.Contracts.SearchJson.Options);
    }
}
