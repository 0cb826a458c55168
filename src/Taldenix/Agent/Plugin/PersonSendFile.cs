/*
 * Immutable record pairing a file's name and path with a content stream.
 */
namespace Taldenix.Agent.Plugin;

public sealed record PersonSendFile(
    string Name,
    string Path,
    Stream Content);
