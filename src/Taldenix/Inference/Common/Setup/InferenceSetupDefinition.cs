namespace Taldenix.Inference.Common.Setup;

/// <summary>
/// Declares one implementation as a user-selectable inference setup.
///
/// <para>Carries the user-facing description, display order, whether the option is offered in guided
/// setup, and whether creating and editing are supported. Both default to supported.</para>
/// </summary>
public sealed record InferenceSetupDefinition(
    InferenceImplementationDescriptor Implementation,
    string Description,
    int DisplayOrder = 0,
    bool IsGuidedSetupOption = true,
    InferenceSupport SupportsCreate = InferenceSupport.Supported,
    InferenceSupport SupportsEdit = InferenceSupport.Supported)
{
    /// <summary>
    /// Zero or more stable identities this setup depends on. Empty by default.
    /// </summary>
    public IReadOnlyList<string> Prerequisites { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Optional static product mark shown for this option. Defaults to none.
    /// </summary>
    public SetupIcon? Icon { get; init; }

    /// <summary>
    /// The product area in which this option is offered. Defaults to <see cref="SetupProviderGroup.More"/>.
    /// </summary>
    public SetupProviderGroup Group { get; init; } = SetupProviderGroup.More;
}
