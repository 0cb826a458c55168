/*
 * Records one Git folder option found among the global arguments, with its argument index.
 */
namespace Taldenix.Agent.Host.Git.Tools;
internal sealed record GitFolderOption(int Index, string Option, string Value);
