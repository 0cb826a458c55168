namespace Taldenix.Common.Git;
/// <summary>Upstream state reported by Git.</summary>
/// <param name="Ref">Upstream reference.</param>
/// <param name="Oid">Object id at the upstream reference.</param>
/// <param name="Ahead">Commit count ahead of the upstream.</param>
/// <param name="Behind">Commit count behind the upstream.</param>
public sealed record GitUpstream(string Ref, string Oid, int? Ahead, int? Behind);
