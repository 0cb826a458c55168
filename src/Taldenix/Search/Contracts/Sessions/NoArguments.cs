/*
 * Declares a record with no members, usable as the argument type T of SessionRequest when a
 * request has nothing to pass.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record NoArguments;
