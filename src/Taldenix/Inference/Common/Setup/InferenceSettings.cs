using System.Globalization;

namespace Taldenix.Inference.Common.Setup;

/// <summary>
/// Concurrent one-time draft implementation for a capability engine. A host owns one instance
/// until the first successful save, after which different settings must create a new instance.
/// </summary>
public abstract partial class InferenceSettings
{
    protected abstract IReadOnlyList<SetupStep> CreateSteps();

    protected abstract IReadOnlyList<SetupActionDescriptor> CreateActions();

    protected abstract SetupValidation ValidateDraft();

    protected abstract bool IsDraftDirty { get; }

    protected InferenceSettings(InferenceSetupDefinition definition, SetupConfigurationIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(identity);
        // Identity is validated before any state is assigned, so a failing identity leaves no
        // partly built draft.
        identity.Validate();
        Definition = definition;
        Identity = identity;
    }

    /// <summary>
    /// Initial or last-saved persistent settings contract.
    /// </summary>
    public SetupStatus Status { get; set; } = new();

    /// <summary>Discoverable setup definition.</summary>
    public InferenceSetupDefinition Definition { get; }

    /// <summary>Capability, provider, and backend identity.</summary>
    public SetupConfigurationIdentity Identity { get; }

    /// <summary>Serializable sections rendered by the Setup defaults.</summary>
    public IReadOnlyList<SetupStep> Steps => CreateSteps();

    /// <summary>Serializable actions available for this draft.</summary>
    public IReadOnlyList<SetupActionDescriptor> Actions => CreateActions();

    /// <summary>Current prompt, if any.</summary>
    public SetupInteraction? Interaction { get; set; }

    /// <summary>True only while the current snapshot represents the accepted save request.</summary>
    public bool IsSaved { get; internal set; }

    /// <summary>True when persistence failed or cancellation occurred after the request may have completed.</summary>
    public bool SaveOutcomeUncertain { get; internal set; }

    /// <summary>True when editable draft content differs from the last accepted save.</summary>
    public bool HasUnsavedChanges => !IsSaved && IsDraftDirty;

    /// <summary>True when required values, collections, and domain validation are satisfied.</summary>
    public bool CanSave => !IsSaved && RequiredFieldsHaveValues() && IsSignInSatisfied && Validate().IsValid;

    /// <summary>Complete draft validation report.</summary>
    public SetupValidation Validate() => ValidateDraft();

    /// <summary>Facade-specific local sign-in requirement.</summary>
    protected virtual bool IsSignInSatisfied => true;

    /// <summary>Default no-op local choice provider; typed facades override as needed.</summary>
    protected internal virtual SetupChoicePage? GetLocalChoices(string fieldId, SetupChoiceQuery query) => null;

    /// <summary>Applies a draft mutation and stales downstream cached observations.</summary>
    protected SetupEditResult Edit(Action change)
    {
        // The draft is staled only after the change returns, so an exception from change leaves
        // Status untouched.
        ArgumentNullException.ThrowIfNull(change);
        change();
        OnDraftEdited();
        return SetupEditResult.Applied;
    }

    /// <summary>Invalidates observations after a draft edit.</summary>
    protected virtual void OnDraftEdited() => Status = Status with
    {
        Authenticated = Stale(Status.Authenticated),
        Installed = Stale(Status.Installed),
        Verified = Stale(Status.Verified),
        Ready = Stale(Status.Ready)
    };

    /// <summary>Stales one applicable observation.</summary>
    protected static SetupObservation Stale(SetupObservation observation) =>
        observation.IsApplicable ? observation with { IsStale = true } : observation;

    /// <summary>Filters, sorts, and paginates typed local options.</summary>
    public static SetupChoicePage Page(SetupChoiceQuery query, IEnumerable<SetupChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(choices);
        // A missing continuation means offset 0. NumberStyles.None rejects signs and spaces, so a
        // bad token yields a Failed page, not an exception.
        if (!int.TryParse(query.Continuation ?? "0", NumberStyles.None, CultureInfo.InvariantCulture, out int offset))
            return new SetupChoicePage([], null, SetupChoiceState.Failed);
        // The search matches either the value or the display name, case-insensitively. Input order
        // is kept, with no sorting here.
        SetupChoice[] filtered = choices.Where(choice =>
            choice.Value.Contains(query.Search, StringComparison.OrdinalIgnoreCase) ||
            choice.DisplayName.Contains(query.Search, StringComparison.OrdinalIgnoreCase)).ToArray();
        // The sum is computed as long so a large offset plus the page size cannot overflow. For
        // example, offset 20 with page size 10 and 25 matches returns 5 items and no continuation.
        long next = (long)offset + query.PageSize;
        return new SetupChoicePage(
            filtered.Skip(offset).Take(query.PageSize).ToArray(),
            next < filtered.Length ? next.ToString(CultureInfo.InvariantCulture) : null,
            SetupChoiceState.Completed);
    }

    /// <summary>
    /// Ordinal match returns the first field with this id, including nested repeatable-group rows
    /// and any browser callback field.
    /// </summary>
    internal SetupField? FindField(string fieldId) =>
        AllFields().FirstOrDefault(field => string.Equals(field.Description.Id, fieldId, StringComparison.Ordinal));

    /// <summary>
    /// Action ids are searched in order: draft actions, then interaction prompts, then
    /// install-status fields. The first match wins if ids repeat.
    /// </summary>
    internal SetupActionDescriptor? FindAction(string actionId) =>
        Actions
            .Concat(InteractionActions())
            .Concat(AllFields().OfType<SetupInstallStatusField>().SelectMany(field => field.Status.Actions))
            .FirstOrDefault(action => string.Equals(action.Id, actionId, StringComparison.Ordinal));

    private IEnumerable<SetupActionDescriptor> InteractionActions() => Interaction switch
    {
        SetupDeviceAuthorization device => [device.Continue, device.Cancel],
        SetupBrowserAuthorization browser => [browser.Continue, browser.Cancel],
        SetupExternalPrerequisite prerequisite => [prerequisite.Recheck],
        _ => []
    };

    private IEnumerable<SetupField> AllFields()
    {
        IEnumerable<SetupField> fields = Steps.SelectMany(step => step.Sections).SelectMany(section => section.Fields).SelectMany(Flatten);
        // The browser callback field is findable only while that interaction is active.
        return Interaction is SetupBrowserAuthorization browser ? fields.Append(browser.Callback) : fields;
    }

    /// <summary>
    /// This recurses depth-first, so nested groups are flattened at any depth, and each parent
    /// comes before its children.
    /// </summary>
    private static IEnumerable<SetupField> Flatten(SetupField field)
    {
        yield return field;
        if (field is SetupRepeatableGroupField group)
            foreach (SetupField child in group.Rows.SelectMany(row => row.Fields).SelectMany(Flatten))
                yield return child;
    }

    /// <summary>
    /// Hidden or disabled required fields are skipped. Browser callback fields are never part of
    /// this check.
    /// </summary>
    private bool RequiredFieldsHaveValues() =>
        Steps.SelectMany(step => step.Sections)
             .SelectMany(section => section.Fields)
             .SelectMany(Flatten)
             .Where(field => field.Description is { IsRequired: true, IsVisible: true, IsEnabled: true })
             .All(HasValue);
}

/// <summary>Settings draft with an engine-specific change set.</summary>
public abstract class InferenceSettings<TChanges> : InferenceSettings
{
    protected internal abstract TChanges CreateChanges();

    protected InferenceSettings(InferenceSetupDefinition definition, SetupConfigurationIdentity identity)
        : base(definition, identity)
    { }
}
