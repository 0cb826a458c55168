/*
 * Six kinds a connection field can take, including Secret and Group.
 */
namespace Taldenix.Agent.Plugin;

public enum ConnectionFieldKind
{
    Text,
    Secret,
    Choice,
    Boolean,
    Number,
    Group,
}
