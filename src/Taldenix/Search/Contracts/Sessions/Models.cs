/*
 * Declares two positional records that carry Guid identifiers: one holds a read-only list, the
 * other a single id.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record IdList(IReadOnlyList<Guid> Ids);

public sealed record IdArguments(Guid Id);
