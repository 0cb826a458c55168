/*
 * Defines the setup-form models for choice lists, installation status and repeatable row groups.
 * Choice lists come back one page at a time, with a continuation string for the next page. A
 * choice field also carries its own capability flags. A repeatable group holds its rows along with
 * add and remove delegates, and calls those delegates only while its description says it is
 * editable.
 */
namespace Taldenix.Inference.Common.Setup;

/// <summary>Query for one page of choices.</summary>
public sealed record SetupChoiceQuery(
    string Search = "",
    string? Continuation = null,
    int PageSize = 50);

/// <summary>One page of choices.</summary>
public sealed record SetupChoicePage(
    IReadOnlyList<SetupChoice> Choices,
    string? Continuation = null,
    SetupChoiceState State = SetupChoiceState.Completed,
    IReadOnlyList<SetupIssue>? Issues = null);

/// <summary>Capability flags advertised by provider.</summary>
public sealed record SetupChoiceCapabilities(
    InferenceSupport SupportsSearch = InferenceSupport.Unknown,
    InferenceSupport SupportsPaging = InferenceSupport.Unknown,
    InferenceSupport SupportsRefresh = InferenceSupport.Unknown)
{
    /// <summary>
    /// Every capability is Unsupported here. The choice-field constructor falls back to this
    /// instance when no capabilities are passed.
    /// </summary>
    public static SetupChoiceCapabilities Bounded { get; } = new(
        InferenceSupport.Unsupported, InferenceSupport.Unsupported, InferenceSupport.Unsupported);

    /// <summary>
    /// The counterpart to Bounded, with search, paging and refresh all marked Supported.
    /// </summary>
    public static SetupChoiceCapabilities Searchable { get; } = new(
        InferenceSupport.Supported, InferenceSupport.Supported, InferenceSupport.Supported);
}

/// <summary>Enumerated value field.</summary>
public sealed class SetupChoiceField : SetupValueField<string>
{
    public SetupChoiceField(
        SetupFieldDescription description,
        string value,
        string defaultValue,
        Func<string, SetupEditResult> edit,
        bool allowsManualEntry,
        SetupSideEffect choiceSideEffects = SetupSideEffect.None,
        SetupChoiceCapabilities? capabilities = null,
        bool showValue = true) : base(description, value, defaultValue, edit)
    {
        AllowsManualEntry = allowsManualEntry;
        ChoiceSideEffects = choiceSideEffects;
        // A null argument becomes Bounded, so Capabilities is never null after construction.
        Capabilities = capabilities ?? SetupChoiceCapabilities.Bounded;
        ShowValue = showValue;
    }

    public bool AllowsManualEntry { get; }

    public SetupSideEffect ChoiceSideEffects { get; }

    public SetupChoiceCapabilities Capabilities { get; }

    public bool ShowValue { get; }
}

/// <summary>Installation status of an external component.</summary>
public sealed record SetupInstallStatus(
    SetupInstallState State,
    string Name,
    string Location,
    int FileCount,
    long Size,
    string? License,
    string? MissingFile,
    string? UnsupportedReason,
    IReadOnlyList<SetupActionDescriptor>? Actions);

/// <summary>Field showing an installation status.</summary>
public sealed class SetupInstallStatusField : SetupField
{
    public SetupInstallStatusField(SetupFieldDescription description, SetupInstallStatus status)
        : base(description)
    {
        Status = status;
    }

    public SetupInstallStatus Status { get; }
}

/// <summary>One row of fields in a repeatable group.</summary>
public sealed record SetupFieldRow(
    string Id,
    IReadOnlyList<SetupField> Fields)
{
}

/// <summary>Field holding repeatable rows of fields.</summary>
public sealed class SetupRepeatableGroupField : SetupField
{
    /// <summary>
    /// These callbacks are supplied by the owner and do the real row changes. This field only gates
    /// access to them.
    /// </summary>
    private readonly Func<SetupEditResult> add;
    private readonly Func<string, SetupEditResult> remove;

    public SetupRepeatableGroupField(
        SetupFieldDescription description,
        IReadOnlyList<SetupFieldRow> rows,
        Func<SetupEditResult> add,
        Func<string, SetupEditResult> remove) : base(description)
    {
        this.add = add;
        this.remove = remove;
        Rows = rows;
    }

    public IReadOnlyList<SetupFieldRow> Rows { get; }

    /// <summary>
    /// The add delegate runs only when CanEdit is true. Otherwise the caller gets the Invalid
    /// result from Unavailable and no row is added.
    /// </summary>
    public SetupEditResult Add() => CanEdit ? add() : Unavailable;

    /// <summary>
    /// The same gate as Add applies. For a read-only group, Remove("r1") returns Unavailable
    /// without ever calling the remove delegate.
    /// </summary>
    public SetupEditResult Remove(string rowId) => CanEdit
        ? remove(rowId)
        : Unavailable;

    /// <summary>
    /// All three conditions must hold. A group that is hidden but enabled and writable still counts
    /// as not editable.
    /// </summary>
    private bool CanEdit => !Description.IsReadOnly && Description.IsEnabled && Description.IsVisible;

    /// <summary>
    /// A new Invalid result is built on each access. It holds one Error issue that is tied to this
    /// field's description Id.
    /// </summary>
    private SetupEditResult Unavailable => new(
        SetupEditState.Invalid,
        [new SetupIssue("field-unavailable",
            "This group cannot be edited.",
            Description.Id,
            null,
            SetupIssueSeverity.Error)]);
}

/// <summary>Icon payload.</summary>
public sealed record SetupIcon(string Markup, string ViewBox);
