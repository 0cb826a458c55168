using System.Collections.Generic;

namespace Taldenix.Agent.Remote;

/// <summary>Key of one themable inheritance level the client can switch.</summary>
public sealed record RemoteThemeKey(string Key);

/// <summary>Identifier of the uploaded import the client asks to commit.</summary>
public sealed record RemoteImport(System.Guid UploadId);

/// <summary>Active theme after a switch; Error is set when the switch failed.</summary>
public sealed record RemoteThemeChange(RemoteTheme Theme, string Error);

/// <summary>Host typography stylesheet for the active theme.</summary>
public sealed record RemoteTypography(string Json);

/// <summary>The changeable embedding selection plus the available engines.</summary>
public sealed record RemoteEmbedding(
    IReadOnlyList<RemoteEmbeddingEngine> Engines);

/// <summary>One available embedding engine as seen by the client.</summary>
public sealed record RemoteEmbeddingEngine(
    string ConnectionId,
    string DisplayName,
    bool Chosen);

/// <summary>Embedding engine the client asks to become the host's own embedding.</summary>
public sealed record RemoteEmbeddingSet(string ConnectionId);

/// <summary>Simple rule set.</summary>
public sealed record RemoteRules(IReadOnlyList<RemoteBlockedAction> Rules);

/// <summary>A simple rule: a polarity effect applied to a glob match.</summary>
public sealed record RemoteBlockedRule(string Effect, string Match);

/// <summary>A simple rule joined with its Id and content hash.</summary>
public sealed record RemoteBlockedAction(string Id, RemoteBlockedRule Rule, string Hash);

/// <summary>Full-replacement edit of one simple rule; ExpectedHash guards it.</summary>
public sealed record RemoteRuleChange(string Id, RemoteBlockedRule Rule, string ExpectedHash);
