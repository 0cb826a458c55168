/*
 * Connects a setup page to the Tensor model services: the model list, the pack manager, and the
 * optional engine instance, backend probe and resolver. OpenAsync builds a TensorSettings snapshot
 * and RefreshStatusAsync re-reads it. RunCoreAsync sends each named action to a helper, and most
 * mutating actions end by refreshing that snapshot. QueryProviderChoicesAsync pages repository,
 * revision and variant choices from the resolver's source. StatusChanged passes on model-list and
 * engine-status changes, and it subscribes to those upstream events only while it has at least one
 * subscriber of its own.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Adapts the descriptive Tensor settings document for Common's SPI host.
/// All durable model mutations remain explicit actions; opening the page never
/// resolves, downloads, loads, or verifies a model implicitly.
/// </summary>
public sealed class TensorSettingsManager
	: InferenceSettingsManager<TensorSettings, TensorSetupChanges>,
	  IInferenceSettingsStatusSource
{
	private readonly InferenceSetupDefinition _definition;
	private readonly ITensorModelList _models;
	private readonly ITensorModelPackManager _packs;
	/// <summary>
	/// Optional; when null, OpenAsync and RefreshStatusAsync skip the instance observation,
	/// StatusChanged listens only to model-list changes, and the load, unload and stop actions
	/// cannot run.
	/// </summary>
	private readonly ITensorModelInstance? _instance;
	/// <summary>
	/// Optional; TensorSettings is told only whether a probe exists, and CheckBackendAsync uses it
	/// without a null check.
	/// </summary>
	private readonly ITensorBackendProbe? _backendProbe;
	private readonly ITensorModelResolver? _resolver;
	/// <summary>
	/// Guards both the delegate below and the attaching and detaching of the upstream handlers, so
	/// the two always change together.
	/// </summary>
	private readonly Lock _listeners = new();
	/// <summary>
	/// Combined subscriber delegate; null means nobody is listening and the upstream handlers are
	/// detached.
	/// </summary>
	private EventHandler? _statusChanged;

	public TensorSettingsManager(
		InferenceSetupDefinition definition,
		ISetupCommitTarget<TensorSetupChanges> target,
		ITensorModelList models,
		ITensorModelPackManager packs,
		ITensorModelInstance? instance = null,
		ITensorBackendProbe? backendProbe = null,
		ITensorModelResolver? resolver = null) : base(target)
	{
		// Only definition, models and packs are required; the three service arguments that default
		// to null stay nullable throughout.
		ArgumentNullException.ThrowIfNull(definition);
		ArgumentNullException.ThrowIfNull(models);
		ArgumentNullException.ThrowIfNull(packs);
		_definition = definition;
		_models = models;
		_packs = packs;
		_instance = instance;
		_backendProbe = backendProbe;
		_resolver = resolver;
	}

	public event EventHandler? StatusChanged
	{
		add
		{
			lock (_listeners)
			{
				// The check runs before the new handler is added, so the upstream handlers are
				// attached once, for the first subscriber.
				if (_statusChanged is null)
				{
					_models.Changed += OnModelsChanged;
					if (_instance is not null)
						_instance.EngineStatusChanged += OnEngineStatusChanged;
				}

				_statusChanged += value;
			}
		}
		remove
		{
			lock (_listeners)
			{
				_statusChanged -= value;
				// Once the last subscriber is gone, detach upstream so the model list and instance
				// no longer call into this manager.
				if (_statusChanged is null)
				{
					_models.Changed -= OnModelsChanged;
					if (_instance is not null)
						_instance.EngineStatusChanged -= OnEngineStatusChanged;
				}
			}
		}
	}

	/// <summary>
	/// The listing is read before the settings are built, and the instance observation is attached
	/// afterwards, so a new page starts with current status without loading or installing anything.
	/// </summary>
	public async Task<TensorSettings> OpenAsync(
		SetupConfigurationIdentity identity,
		TensorSetupConfiguration? existing = null,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var listing = await _models.ReadAsync(cancellationToken).ConfigureAwait(false);
		var settings = new TensorSettings(
			_definition,
			identity,
			listing,
			existing,
			_backendProbe is not null,
			_instance?.RequestedBackend,
			_resolver);
		if (_instance is not null)
			settings.InstanceObservation = await _instance.GetObservationAsync(cancellationToken)
				.ConfigureAwait(false);

		return settings;
	}

	public async Task RefreshStatusAsync(
		InferenceSettings settings,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(settings);
		// Settings of any other type are ignored rather than rejected.
		if (settings is not TensorSettings tensor)
			return;

		tensor.Listing = await _models.ReadAsync(cancellationToken).ConfigureAwait(false);
		if (_instance is not null)
			tensor.InstanceObservation = await _instance.GetObservationAsync(cancellationToken)
				.ConfigureAwait(false);
	}

	protected override async Task<SetupActionResult> RunCoreAsync(
		TensorSettings settings,
		SetupActionDescriptor action,
		IProgress<SetupProgress>? progress,
		CancellationToken cancellationToken)
	{
		// Unknown action ids fall to the default case and produce a Cancelled result, not an
		// exception.
		switch (action.Id)
		{
			case "backend-check":
				return await CheckBackendAsync(settings, cancellationToken)
					.ConfigureAwait(false);
			case "resolve":
				return await ResolveAsync(settings, progress, cancellationToken).ConfigureAwait(false);
			case "import":
				return await ImportAsync(settings, progress, cancellationToken).ConfigureAwait(false);
			case "download":
				return await InstallAsync(settings, progress, cancellationToken)
					.ConfigureAwait(false);
			case "remove":
				// The selected definition is registered with the pack manager before its pack is
				// removed, and status is refreshed afterwards.
				await _packs.RegisterAsync(
					settings.SelectedDefinition(),
					cancellationToken).ConfigureAwait(false);
				await _packs.RemoveAsync(settings.Model, cancellationToken).ConfigureAwait(false);
				await RefreshStatusAsync(settings).ConfigureAwait(false);
				return SetupActionResult.Completed;
			case "verify":
				return await VerifyAsync(settings, cancellationToken).ConfigureAwait(false);
			case "load":
				// Load, unload and stop assume an instance was supplied; without one these actions
				// throw. The instance is started first (Start, then Load); a started one ignores it.
				// Load can return before the engine reports an outcome, so the action's result is
				// the first settling status, and a failure carries the engine's reason.
				var settled = new TaskCompletionSource<TensorEngineStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
				// Only Loaded, Ready, Failed and Stopped settle the wait. TrySetResult keeps the
				// first of these, so later statuses cannot change the outcome.
				EventHandler<TensorEngineStatus> settle = (_, status) => { if (status.State is TensorEngineState.Loaded or TensorEngineState.Ready or TensorEngineState.Failed or TensorEngineState.Stopped) settled.TrySetResult(status); };
				// The handler is attached before StartAsync, so a status raised during start or
				// load is not missed.
				_instance!.EngineStatusChanged += settle;
				TensorEngineStatus outcome;
				try
				{
					await _instance.StartAsync(cancellationToken).ConfigureAwait(false);
					await _instance
						.LoadAsync(settings.Model, cancellationToken)
						.ConfigureAwait(false);
					// If the token is cancelled while waiting, the cancellation propagates, and
					// the finally block still detaches the handler.
					outcome = await settled.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
				}
				finally
				{
					_instance.EngineStatusChanged -= settle;
				}
				await RefreshStatusAsync(settings).ConfigureAwait(false);
				// Loaded and Ready count as success. Failed or Stopped give a load-failed issue
				// with the engine's error message, or a generic message when there is no error.
				return outcome.State is TensorEngineState.Loaded or TensorEngineState.Ready
					? SetupActionResult.Completed
					: new SetupActionResult(
						SetupActionState.Failed,
						[new SetupIssue("load-failed", outcome.Error?.Message ?? "The engine did not load the model.")],
						null,
						true);
			case "unload":
				await _instance!.UnloadAsync(cancellationToken).ConfigureAwait(false);
				await RefreshStatusAsync(settings).ConfigureAwait(false);
				return SetupActionResult.Completed;
			case "stop":
				await _instance!.StopAsync(cancellationToken).ConfigureAwait(false);
				await RefreshStatusAsync(settings).ConfigureAwait(false);
				return SetupActionResult.Completed;
			default:
				return new SetupActionResult(SetupActionState.Cancelled, null, null, false);
		}
	}

	protected override async Task<SetupChoicePage> QueryProviderChoicesAsync(
		TensorSettings settings,
		string fieldId,
		SetupChoiceQuery query,
		CancellationToken cancellationToken)
	{
		// Without a resolver or a source, every field reports Unavailable with no choices.
		var source = _resolver?.Source;
		if (source is null)
			return new SetupChoicePage([], State: SetupChoiceState.Unavailable);

		switch (fieldId)
		{
			case "repository":
				// The page size is capped at 100, so a request for 250 asks the source for 100.
				var models = await source.SearchAsync(
					new TensorSourceQuery(
						query.Search,
						query.Continuation,
						Math.Min(query.PageSize, 100)),
					cancellationToken).ConfigureAwait(false);
				return SourcePage(
					query,
					models,
					item => new SetupChoice(
						item.Repository,
						item.Repository,
						item.License),
					fieldId);
			case "source-revision":
				var revisions = await source.ListRevisionsAsync(
					new TensorRepositoryQuery(
						settings.Repository,
						query.Continuation,
						Math.Min(query.PageSize, 100)),
					cancellationToken).ConfigureAwait(false);
				return SourcePage(
					query,
					revisions,
					item => new SetupChoice(item.Revision, item.Revision),
					fieldId);
			// Variants are listed in one call with no continuation. A usable result shows each
			// size, for example a length of 4096 as "4096 bytes". Otherwise SourcePage is used
			// only to build the Unavailable page and its issues.
			case "variant":
				var artifacts = await source.ListVariantsAsync(
					new TensorVariantQuery(
						settings.Repository,
						settings.SourceRevision),
					cancellationToken).ConfigureAwait(false);
				return artifacts.State == TensorSourceState.Available && artifacts.Value is not null
					? InferenceSettings.Page(
						query,
						artifacts.Value.Items.Select(item => new SetupChoice(
							item.Path,
							item.Path,
							item.Length is { } length ? $"{length} bytes" : "Size unknown")))
					: SourcePage(
						query,
						artifacts,
						item => new SetupChoice(item.Path, item.Path),
						fieldId);
			default:
				return new SetupChoicePage([], State: SetupChoiceState.Unavailable);
		}
	}

	private static SetupChoicePage SourcePage<T>(
		SetupChoiceQuery query,
		TensorSourceResult<TensorSourcePage<T>> result,
		Func<T, SetupChoice> choice,
		string field)
	{
		// When the source gives no issues of its own, one is made from the state, for example
		// state Unavailable gives the code "source-unavailable". Every issue is tagged with the
		// queried field.
		if (result.State != TensorSourceState.Available || result.Value is null)
		{
			var issues = (result.Issues ?? [new TensorSourceIssue(
					"source-" + result.State.ToString().ToLowerInvariant(),
					"The source could not provide choices.")])
				.Select(issue => new SetupIssue(
					issue.Code,
					issue.Message,
					field))
				.ToArray();

			return new SetupChoicePage(
				[],
				State: SetupChoiceState.Unavailable,
				Issues: issues);
		}

		// The search filter runs only on the page the source returned, case-insensitively on each
		// choice's value, so a page can hold fewer items than requested. The source's continuation
		// is passed through unchanged.
		var choices = result.Value.Items
			.Select(choice)
			.Where(item => item.Value.Contains(
				query.Search,
				StringComparison.OrdinalIgnoreCase));

		return new SetupChoicePage(
			choices.ToArray(),
			result.Value.Continuation);
	}

	private async Task<SetupActionResult> ResolveAsync(
		TensorSettings settings,
		IProgress<SetupProgress>? progress,
		CancellationToken token)
	{
		// The selection is taken from the settings before the earlier resolution is cleared, and
		// it carries the source id when a source exists.
		var selection = settings.CreateSelection(_resolver!.Source?.Id);
		settings.ClearResolution();
		progress?.Report(new SetupProgress(
			"Resolving",
			"Inspecting bounded model metadata and required companions."));
		var resolution = await _resolver.ResolveAsync(selection, token).ConfigureAwait(false);
		// Cancellation is checked again after the resolver returns, so a result that arrives late
		// is not applied to the settings.
		token.ThrowIfCancellationRequested();
		// A definition is kept only when the evaluation is Compatible and the resolver supplied
		// one. It is placed in a one-entry catalog and read back by its key.
		var definition = resolution.Evaluation.State == TensorCompatibilityState.Compatible &&
			resolution.Definition is not null
				? new TensorModelCatalog([resolution.Definition]).GetRequired(
					resolution.Definition.Key)
				: null;
		settings.Resolve(resolution.Evaluation, definition);
		// A failure lists the evaluation's issues under the variant field. When there are none, a
		// single model-unresolved issue is used instead.
		return definition is null
			? new SetupActionResult(
				SetupActionState.Failed,
				resolution.Evaluation.Issues.Select(issue => new SetupIssue(
					    issue.Code,
					    issue.Message,
					    "variant"))
					.DefaultIfEmpty(new SetupIssue(
						"model-unresolved",
						"Compatibility and the complete installable pack have not been established.",
						"variant"))
					.ToArray(),
				null,
				true)
			: SetupActionResult.Completed;
	}

	private async Task<SetupActionResult> ImportAsync(
		TensorSettings settings,
		IProgress<SetupProgress>? progress,
		CancellationToken token)
	{
		var selection = settings.CreateSelection(_resolver!.Source?.Id);
		settings.ClearResolution();
		// The pack manager imports using the same resolver, and installation progress is converted
		// to setup progress.
		var result = await _packs.ImportAsync(
			new TensorModelImportRequest(selection, _resolver),
			new InstallProgress(progress),
			token).ConfigureAwait(false);
		token.ThrowIfCancellationRequested();
		var resolution = result.Resolution;
		// Here the definition is read back from the pack manager by key, not taken from the
		// resolution itself.
		var definition = resolution.Evaluation.State == TensorCompatibilityState.Compatible &&
			resolution.Definition is not null
				? await _packs.GetRequiredDefinitionAsync(
					resolution.Definition.Key,
					token).ConfigureAwait(false)
				: null;
		settings.Resolve(resolution.Evaluation, definition);
		// Success is judged by whether Resolve left a model selected. These issues carry no field,
		// and unlike ResolveAsync there is no default issue.
		if (settings.Model is null)
			return new SetupActionResult(
				SetupActionState.Failed,
				resolution.Evaluation.Issues.Select(issue => new SetupIssue(
					issue.Code,
					issue.Message)).ToArray(),
				null,
				true);
		await RefreshStatusAsync(settings, token).ConfigureAwait(false);
		// A successful import ends in verification, so its result reflects the pack's integrity
		// check.
		return await VerifyAsync(settings, token).ConfigureAwait(false);
	}

	private async Task<SetupActionResult> CheckBackendAsync(
		TensorSettings settings,
		CancellationToken token)
	{
		// The reserved revision is passed back to PublishBackendCheck below.
		var (revision, request) = settings.ReserveBackendCheck();
		var availability = await _backendProbe!.CheckAsync(request, token).ConfigureAwait(false);
		token.ThrowIfCancellationRequested();
		// An observation is discarded if any identifying field differs from the request. The
		// runtime identifier is compared with case-sensitive ordinal comparison.
		if (availability.OperationId != request.OperationId ||
			availability.ImplementationId != request.ImplementationId ||
			availability.RequestedBackend != request.RequestedBackend ||
			!string.Equals(availability.TargetRid, request.TargetRid, StringComparison.Ordinal))
		{
			return new SetupActionResult(
				SetupActionState.Failed,
				[new SetupIssue(
					"backend-probe-mismatch",
					"The probe returned an observation for another request.",
					"backend")],
				null,
				false);
		}
		// When PublishBackendCheck refuses the revision, the observation is dropped and the action
		// reports Cancelled.
		if (!settings.PublishBackendCheck(revision, availability, token))
			return new SetupActionResult(SetupActionState.Cancelled, null, null, false);
		if (availability.IsAvailable)
			return SetupActionResult.Completed;

		// Unavailable, and any state not listed, map to "backend-unavailable".
		var code = availability.State switch
		{
			TensorBackendAvailabilityState.Unsupported => "backend-unsupported",
			TensorBackendAvailabilityState.RequiresProcessRestart =>
				"backend-process-restart",
			TensorBackendAvailabilityState.Unknown => "backend-unverified",
			_ => "backend-unavailable",
		};
		// The final flag is true only for the Unknown and Unavailable states; it is false for
		// Unsupported and RequiresProcessRestart.
		return new SetupActionResult(
			SetupActionState.Failed,
			[new SetupIssue(
				code,
				availability.Reason,
				"backend")],
			null,
			availability.State is
				TensorBackendAvailabilityState.Unknown or
				TensorBackendAvailabilityState.Unavailable);
	}

	private async Task<SetupActionResult> InstallAsync(
		TensorSettings settings,
		IProgress<SetupProgress>? progress,
		CancellationToken token)
	{
		// A download registers the selected definition, installs its pack, and then verifies it.
		await _packs.RegisterAsync(settings.SelectedDefinition(), token).ConfigureAwait(false);
		await _packs.InstallAsync(
			settings.Model,
			new InstallProgress(progress),
			token).ConfigureAwait(false);
		return await VerifyAsync(settings, token).ConfigureAwait(false);
	}

	private async Task<SetupActionResult> VerifyAsync(
		TensorSettings settings,
		CancellationToken token)
	{
		var definitions = await _packs.GetDefinitionsAsync(token).ConfigureAwait(false);
		// The model's key must be among the pack manager's definitions; otherwise the action fails
		// before the pack manager's VerifyAsync is called.
		if (!definitions.Any(definition => definition.Key == settings.Model))
			return new SetupActionResult(
				SetupActionState.Failed,
				[new SetupIssue(
					"pack-not-installed",
					"Install the resolved pack explicitly before verifying it.",
					"model")],
				null,
				false);

		var status = await _packs.VerifyAsync(settings.Model, token).ConfigureAwait(false);
		// Only the Installed state counts as valid, and status is refreshed whether or not
		// verification passed.
		var valid = status.State == TensorModelPackState.Installed;
		await RefreshStatusAsync(settings, token).ConfigureAwait(false);
		return valid
			? SetupActionResult.Completed
			: new SetupActionResult(
				SetupActionState.Failed,
				[new SetupIssue(
					"pack-unverified",
					"The selected pack is missing or failed integrity verification.",
					"model")],
				null,
				true);
	}

	private void OnEngineStatusChanged(
		object? sender,
		TensorEngineStatus status) => Relay();

	private void OnModelsChanged(object? sender, EventArgs e) => Relay();

	private void Relay()
	{
		// The delegate is read under the lock and invoked outside it, so a handler can subscribe
		// or unsubscribe without deadlocking on the lock.
		EventHandler? handlers;
		lock (_listeners)
		{
			handlers = _statusChanged;
		}
		if (handlers is null)
			return;

		// Each handler is called on its own, so one that throws does not stop the rest from being
		// notified.
		foreach (var handler in handlers.GetInvocationList().Cast<EventHandler>())
		{
			try
			{
				handler(this, EventArgs.Empty);
			}
			catch (Exception)
			{
				// The observer owns its subscription-thread exception policy.
			}
		}
	}

	/// <summary>
	/// Passes each pack-install report on as setup progress: the stage name, the artifact role as
	/// detail, and the overall bytes transferred and total. Reports are dropped when no progress
	/// sink was given.
	/// </summary>
	private sealed class InstallProgress : IProgress<TensorModelInstallProgress>
	{
		private readonly IProgress<SetupProgress>? _progress;

		public InstallProgress(IProgress<SetupProgress>? progress)
		{
			_progress = progress;
		}

		public void Report(TensorModelInstallProgress value) => _progress?.Report(
			new SetupProgress(
				value.Stage.ToString(),
				value.ArtifactRole,
				value.OverallBytesTransferred,
				value.OverallTotalBytes));
	}
}
