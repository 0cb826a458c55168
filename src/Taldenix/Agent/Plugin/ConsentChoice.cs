/*
 * Three consent answers: allow this version, always allow, or decline.
 */
namespace Taldenix.Agent.Plugin;

public enum ConsentChoice
{
    AllowVersion,
    AlwaysAllow,
    Decline,
}
