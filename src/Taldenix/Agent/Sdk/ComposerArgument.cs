/*
 * Declares the name, description and required flag of one composer argument.
 */
namespace Taldenix.Agent.Sdk
{
    public sealed record ComposerArgument(string Name, string Description, bool Required);
}
