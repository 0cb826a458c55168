/*
 * Immutable records describe each connectable LLM provider: its endpoint, transport, setup steps,
 * and optional sign-in and service-tier data. Each definition also turns its identity,
 * description, ordering, icon and group into an InferenceSetupDefinition marked as a Connect,
 * text-generation implementation.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmProviderSignIn(
    string ActionId, string DisplayName, LlmProviderSignInFlow Flow)
{
    /// <summary>
    /// Backing field left at false, so sign-in is optional unless an initializer sets IsRequired.
    /// </summary>
    private readonly bool isRequired;
    public bool IsRequired
    {
        get { return isRequired; }
        init { isRequired = value; }
    }
}

public sealed record LlmProviderServiceTiers(string DefaultOnHost, string HelpText)
{
    /// <summary>
    /// False when the endpoint does not parse as an absolute URI, rather than throwing; the host
    /// match ignores case, so an upper-case endpoint host still matches a lower-case DefaultOnHost.
    /// </summary>
    public bool IsDefaultOn(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
        && string.Equals(uri.Host, DefaultOnHost, StringComparison.OrdinalIgnoreCase);
}

public sealed record LlmProviderDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Description { get; init; }
    public required LlmTransport Transport { get; init; }
    public required string DefaultEndpoint { get; init; }
    /// <summary>
    /// Empty unless an initializer supplies a model.
    /// </summary>
    private readonly string defaultModelId = string.Empty;
    public string DefaultModelId
    {
        get { return defaultModelId; }
        init { defaultModelId = value; }
    }
    /// <summary>
    /// Defaults to true, so a provider is offered in guided setup unless its definition sets this
    /// to false.
    /// </summary>
    private readonly bool isGuidedSetupOption = true;
    public bool IsGuidedSetupOption
    {
        get { return isGuidedSetupOption; }
        init { isGuidedSetupOption = value; }
    }
    public int DisplayOrder { get; init; }
    public required IReadOnlyList<SetupStep> SetupSteps { get; init; }
    public SetupIcon Icon { get; init; }
    /// <summary>
    /// Providers that do not choose a group fall into More.
    /// </summary>
    private readonly SetupProviderGroup group = SetupProviderGroup.More;
    public SetupProviderGroup Group
    {
        get { return group; }
        init { group = value; }
    }
    public string HomeFolder { get; init; } = string.Empty;
    public LlmProviderEndpointKind EndpointKind { get; init; }
    public LlmProviderAuthenticationCheck AuthenticationCheck { get; init; }
    public LlmProviderSignIn? SignIn { get; init; }
    public bool AcceptsApiKey { get; init; }
    public LlmProviderServiceTiers? ServiceTiers { get; init; }

    public bool OffersContextLengths { get; init; }

    /// <summary>
    /// A new instance is built on every read rather than cached, so it always reflects this
    /// record's current Id, DisplayName, Description, DisplayOrder, IsGuidedSetupOption, Icon and
    /// Group.
    /// </summary>
    public InferenceSetupDefinition SetupDefinition
        => new(
            new InferenceImplementationDescriptor(
                Id, DisplayName, InferenceImplementationKind.Connect, InferenceTask.TextGeneration),
            Description, DisplayOrder, IsGuidedSetupOption)
        {
            Icon = Icon,
            Group = Group
        };
}
