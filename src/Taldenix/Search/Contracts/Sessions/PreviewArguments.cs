/*
 * Carries three Guid identifiers for owner, holder and preview.
 */
using System;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record PreviewArguments(
    Guid OwnerId,
    Guid HolderId,
    Guid PreviewId);
