/*
 * An immutable record describing one export field: its name, property, type, nullability, members,
 * and version flags defaulting to version 1.
 */
namespace Taldenix.Agent.Host.Infrastructure;

using System.Collections.Immutable;

internal sealed record ExportField(
    string Name,
    string Property,
    ExportFieldType Type,
    bool Nullable,
    ImmutableArray<string> Members,
    bool Optional = false,
    bool Retired = false,
    bool AbsentReadsDefault = false,
    int SinceVersion = 1);
