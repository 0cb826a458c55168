using System.Text.Json;

namespace Taldenix.Agent.Remote;

/// <summary>
/// A backward read of a build run's record over the remote data plane: one page of
/// one section, the window a continuation names now and the page before it next.
/// </summary>
public sealed record RemoteBuildRead(Guid OwnerId, Guid RunId, string Section, int? Start, Guid TransferId);

/// <summary>
/// One page of a build-run section: the section's framed header followed by its
/// units within the window, and the backward page anchor (absent at the section's start).
/// </summary>
public sealed record RemoteBuildPage(string Section, JsonElement Frame, IReadOnlyList<JsonElement> Units, int? Next);
