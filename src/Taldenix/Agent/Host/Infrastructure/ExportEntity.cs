using System;
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Canonical promotion source for one exported SessionStore entity: the export
/// name, the row type and its ordered fields.
/// Immutable — safe to share with every probe/export call.
/// </summary>
internal sealed record ExportEntity(string Name, Type RowType, ImmutableArray<ExportField> Fields);
