/*
 * Counts one remote's fetch and push URLs and flags any URL containing a line break.
 */
namespace Taldenix.Common.Git;

internal sealed record GitRemoteConfiguration(string Name, int Urls, int PushUrls, bool LineBreak);
