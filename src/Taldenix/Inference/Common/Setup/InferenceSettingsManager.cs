namespace Taldenix.Inference.Common.Setup;

/// <summary>
/// Runs one provider's settings document: finds the named action or field, hands it to the
/// provider's own handler, and commits validated changes to the target it was given.
/// </summary>
public abstract class InferenceSettingsManager<TSettings, TChanges> : IInferenceSettingsManager
    where TSettings : InferenceSettings<TChanges>
{
    private ISetupCommitTarget<TChanges>? _target;

    protected InferenceSettingsManager(ISetupCommitTarget<TChanges> target)
    {
        ArgumentNullException.ThrowIfNull(target);
        _target = target;
    }

    /// <summary>Runs an enabled action of the document; an unknown or disabled one is Unavailable.</summary>
    public virtual async Task<SetupActionResult> RunAsync(InferenceSettings settings, string actionId,
        IProgress<SetupProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var typed = Typed(settings);
        ArgumentNullException.ThrowIfNull(actionId);
        if (typed.FindAction(actionId) is not { IsEnabled: true } action)
            return new SetupActionResult(SetupActionState.Unavailable);
        return await RunCoreAsync(typed, action, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Choices the document holds itself come first; the provider is asked only for the rest.</summary>
    public virtual async Task<SetupChoicePage> QueryChoicesAsync(InferenceSettings settings, string fieldId,
        SetupChoiceQuery query, CancellationToken cancellationToken = default)
    {
        var typed = Typed(settings);
        ArgumentNullException.ThrowIfNull(fieldId);
        ArgumentNullException.ThrowIfNull(query);
        return typed.GetLocalChoices(fieldId, query)
            ?? await QueryProviderChoicesAsync(typed, fieldId, query, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Commits the document's changes once it validates; the document counts as saved only after a commit.</summary>
    public virtual async Task<SetupCommitResult> SaveAsync(InferenceSettings settings, CancellationToken cancellationToken = default)
    {
        var typed = Typed(settings);
        var validation = typed.Validate();
        if (!validation.IsValid)
            return new SetupCommitResult(SetupCommitState.Invalid, Issues: validation.Issues);
        var target = _target ?? throw new ObjectDisposedException(GetType().Name);
        var result = await target.CommitAsync(typed.CreateChanges(), cancellationToken).ConfigureAwait(false);
        typed.IsSaved = result.State == SetupCommitState.Committed;
        typed.SaveOutcomeUncertain = result.State == SetupCommitState.Uncertain;
        return result;
    }

    /// <summary>Drops the commit target when the owner retires; later saves fail as disposed.</summary>
    protected void DetachCommitTarget() => _target = null;

    protected abstract Task<SetupActionResult> RunCoreAsync(TSettings settings, SetupActionDescriptor action,
        IProgress<SetupProgress>? progress, CancellationToken cancellationToken);

    protected abstract Task<SetupChoicePage> QueryProviderChoicesAsync(TSettings settings, string fieldId,
        SetupChoiceQuery query, CancellationToken cancellationToken);

    private static TSettings Typed(InferenceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings as TSettings
            ?? throw new ArgumentException($"These settings are not {typeof(TSettings).Name}.", nameof(settings));
    }
}
