using System;

namespace Taldenix.Agent.Remote;

/// <summary>Fields sent when creating a session in a project.</summary>
public sealed record RemoteSessionCreate(Guid ProjectId) {
    /// <summary>
    /// Restating the positional property keeps ProjectId settable through with-expressions while
    /// the constructor still requires it.
    /// </summary>
    public Guid ProjectId { get; init; } = ProjectId;
}

/// <summary>A reference to one session.</summary>
public sealed record RemoteSessionRef(Guid SessionId);
