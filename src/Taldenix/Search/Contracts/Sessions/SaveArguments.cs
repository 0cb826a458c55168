/*
 * Generic wrapper around one row of type T; T has no constraint, so any row type fits.
 */
namespace Taldenix.Search.Contracts.Sessions;

public sealed record SaveArguments<T>(
    T Row
    );
