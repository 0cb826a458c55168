/*
 * Result records for importing and deleting themes, each with an optional error message.
 */
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Theming;

public sealed record ThemeImportResult(
    ThemeCatalogEntry? Entry,
    string? Error);

public sealed record ThemeDeleteResult(
    bool Deleted,
    string? Error);
