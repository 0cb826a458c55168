/*
 * Immutable value pairing a Ref string with an Oid string, equal when both match.
 */
namespace Taldenix.Common.Git;

public sealed record GitRemoteRef
(
    string Ref,
    string Oid
);
