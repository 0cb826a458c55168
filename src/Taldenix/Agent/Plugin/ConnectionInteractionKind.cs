/*
 * Three kinds of connection interaction: device, browser and prerequisite.
 */
namespace Taldenix.Agent.Plugin;

public enum ConnectionInteractionKind
{
    Device,
    Browser,
    Prerequisite,
}
