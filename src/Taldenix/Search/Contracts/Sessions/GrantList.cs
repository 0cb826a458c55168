/*
 * Wraps a read-only list of attachment grant rows as one immutable value.
 */
using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record GrantList(
    IReadOnlyList<AttachmentGrantRowDto> Grants);
