namespace Taldenix.Inference.Common.Setup;

/// <summary>User must perform an external prerequisite before setup can continue.</summary>
public sealed record SetupExternalPrerequisite(
    string Instructions,
    SetupActionDescriptor Recheck) : SetupInteraction;
