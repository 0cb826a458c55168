using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A core-owned view docked in the shell.
/// </summary>
public interface ICoreDockView
{
    /// <summary>
    /// Identifies the docked surface.
    /// </summary>
    string SurfaceId { get; }
}

/// <summary>
/// The central transcript view, which can prepare a draft for a session.
/// </summary>
public interface ICentralTranscriptView : ICoreDockView
{
    /// <summary>
    /// Prepares a draft only if the session's draft revision still equals expectedDraftRevision.
    /// </summary>
    ValueTask<DraftPreparationResult> PrepareDraftAsync(
        Guid sessionId,
        PreparedPrompt prompt,
        long expectedDraftRevision,
        CancellationToken cancellationToken);
}

/// <summary>
/// The left navigation control that the core.navigation role provides; consumers know it only by its surface.
/// </summary>
public interface ILeftNavigationControl : ICoreDockView;
