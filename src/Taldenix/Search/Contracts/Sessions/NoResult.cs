/*
 * Declares a record with no members, usable as the value type T of SessionReply when a reply
 * carries only its Error field.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record NoResult;
