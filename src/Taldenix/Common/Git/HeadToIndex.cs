/*
 * A GitComparison case with no fields, told apart only by its type.
 */
namespace Taldenix.Common.Git;

public sealed record HeadToIndex : GitComparison;
