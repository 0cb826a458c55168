using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Resolves the archived source session of a fork from its owning project's sessions.
/// </summary>
public static class ArchivedForkSource
{
    /// <summary>
    /// Returns the source session only when it is listed as archived in the supplied listing
    /// and no other listed fork references it as its source.
    /// </summary>
    /// <param name="session">The fork whose source should be resolved.</param>
    /// <param name="projectSessions">Sessions returned for the fork's owning project.</param>
    public static SessionSnapshot? Find(
        SessionSnapshot session,
        IReadOnlyList<Taldenix.Agent.Sdk.SessionSnapshot> projectSessions)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(projectSessions);

        // A session with no source is not a fork, so there is nothing to resolve.
        if (session.SourceSessionId is not { } sourceId)
            return null;

        var archivedSource = projectSessions.FirstOrDefault(candidate => candidate.Id == sourceId);
        // A source that is missing from the listing counts the same as one that is not archived.
        if (archivedSource is not { Archived: true })
            return null;

        // Any second fork of the same source blocks the result, so a source shared by two forks
        // always yields null.
        var hasAnotherForkReference = projectSessions.Any(other =>
            other.Id != session.Id && other.SourceSessionId == sourceId);

        return hasAnotherForkReference ? null : archivedSource;
    }
}
