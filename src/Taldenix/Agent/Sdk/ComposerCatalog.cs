/*
 * Declares two positional records: a scope made of project and session ids, and a catalog holding
 * a revision string with a read-only list of composer entries.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Sdk;

public sealed record ComposerScope(Guid ProjectId, Guid SessionId);

public sealed record ComposerCatalog(
        string                      Revision,
        IReadOnlyList<ComposerEntry> Entries);
