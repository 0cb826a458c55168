/*
 * Holds the directory names and file extensions that search leaves out of its sources.
 */
namespace Taldenix.Search.Contracts;

public sealed record SourceExclusions(
    IReadOnlyList<string> Directories,
    IReadOnlyList<string> FileExtensions);
