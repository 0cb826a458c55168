using System.Collections.Concurrent;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Agent.Host.Inference.Engine.Remote;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Decision;
using Taldenix.Inference.Tensor.Embedding;
using Taldenix.Inference.Tensor.Image;
using Taldenix.Inference.Tensor.LLM;
using Taldenix.Inference.Tensor.Registry;
using Taldenix.Inference.Tensor.STT;
using SecureStore;
using System.Text.Json;
using TensorEngineStatus = Taldenix.Inference.Tensor.Common.TensorEngineStatus;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// Runs one local process per configured tensor engine.
/// </summary>
/// <param name="connections">The connection catalog.</param>
/// <param name="settings">The core settings.</param>
/// <param name="credentials">The operating-system credential store.</param>
/// <param name="drivers">The installed-driver store.</param>
/// <param name="binding">The engine-process binding.</param>
internal sealed class RemoteEngineHost(
	FileLlmConnectionSource connections,
	CoreSettings settings,
	ICredentialStore credentials,
	TensorEngineRegistry registry,
	DriverStore drivers,
	IEngineLauncher launcher,
	RemoteEngineBinding binding) : ITensorEngines, Taldenix.Agent.Host.Inference.Contracts.IEnginePreparation, ILlmSelfHost, IChangeNotifier, IAsyncDisposable
{
	/// <summary>Names a credential used for authenticated model downloads.</summary>
	internal const string HuggingFaceTokenName = "tensor/huggingface-token";

	private static readonly JsonSerializerOptions Json = new()
	{
		Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
	};

	private readonly ChangeSignal changes = new("RemoteEngineHost", null);
	private readonly ChangeSignal modelList = new("TensorModelList", null);
	private readonly RemoteTensorBackendProbe probe = new(launcher, drivers, binding);
	private readonly Lock sync = new();
	private readonly Dictionary<string, Slot> slots = new(StringComparer.Ordinal);
	private TensorModelStore? models;
	private IReadOnlyList<InferenceSetupDefinition>? kinds;

	/// <summary>
	/// Registers a callback for server-confirmed changes in the set or state of running engine processes.
	/// </summary>
	/// <param name="callback">The asynchronous callback.</param>
	/// <param name="cancellationToken">Cancels the subscription setup only.</param>
	/// <returns>The subscription.</returns>
	public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
		Func<CancellationToken, ValueTask> callback,
		CancellationToken cancellationToken = default)
		=> changes.SubscribeAsync(callback, cancellationToken);

	/// <summary>
	/// Registers a callback for changes in the installed model inventory.
	/// </summary>
	/// <param name="callback">The asynchronous callback.</param>
	/// <param name="cancellationToken">Cancels the subscription setup only.</param>
	/// <returns>The subscription.</returns>
	internal ValueTask<IAsyncDisposable> SubscribeModelListAsync(
		Func<CancellationToken, ValueTask> callback,
		CancellationToken cancellationToken)
		=> modelList.SubscribeAsync(callback, cancellationToken);

	/// <summary>
	/// Returns the latest observed state of each running engine, keyed by its platform connection identifier.
	/// </summary>
	/// <returns>The observed states.</returns>
	public IReadOnlyDictionary<string, (InferenceEngineState State, string? Reason)> EngineStates()
	{
		using var scope = sync.EnterScope();
		return slots
			.Where(pair => pair.Value.Engine is not null)
			.ToDictionary(pair => pair.Key, pair => pair.Value.Engine!.Observed, StringComparer.Ordinal);
	}

	/// <summary>
	/// The implementations this host can start, provided by their packages.
	/// </summary>
	public IReadOnlyList<InferenceSetupDefinition> Kinds
		=> kinds ??= registry.Definitions.Select(definition => definition.Setup).ToArray().AsReadOnly();

	/// <summary>
	/// Opens the settings manager for a new engine.
	/// </summary>
	/// <param name="implementationId">The implementation to install.</param>
	/// <param name="cancellationToken">Cancels opening.</param>
	/// <returns>The edit session and its settings.</returns>
	public async Task<EngineSettings> CreateSettingsAsync(
		string implementationId,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(implementationId);
		var provider = ProviderFor(implementationId);
		if (provider.Definition.Setup.SupportsCreate == InferenceSupport.Unsupported)
		{
			throw new NotSupportedException($"{provider.Definition.Setup.Implementation.DisplayName} does not support creating an entry.");
		}

		// The slice keeps "tensor-", the lowercased store key, "-" and the first 7 hex digits of
		// the GUID. For store key "llm", that is 3 + 15 = 18 characters.
		var connectionId = $"tensor-{provider.Definition.ModelStoreKey.ToLowerInvariant()}-{Guid.NewGuid():N}"[..(provider.Definition.ModelStoreKey.Length + 15)];
		// FreeNameAsync is given the store key and returns a display name not yet in use. The
		// entry is not saved until its settings are committed.
		var name = new ConnectionName(await connections.FreeNameAsync(provider.Definition.ModelStoreKey, cancellationToken).ConfigureAwait(false));
		var (manager, models) = await ManagerAsync(provider, name, null, null, cancellationToken).ConfigureAwait(false);
		try
		{
			var settings = await manager.OpenAsync(new SetupConfigurationIdentity(SetupChangeIntent.Create, connectionId, null), null, cancellationToken).ConfigureAwait(false);
			return new(manager, settings, provider.Definition.Setup, connectionId, name, models);
		}
		catch
		{
			// The model list belongs to the session until it is returned. If opening fails, it is
			// disposed here so its subscription does not leak.
			await models.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>
	/// Opens the settings manager for a saved engine.
	/// </summary>
	/// <param name="connectionId">The connection identifier.</param>
	/// <param name="cancellationToken">Cancels opening.</param>
	/// <returns>The edit session and its settings.</returns>
	public async Task<EngineSettings> EditSettingsAsync(
		string connectionId,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
		var stored = await EntryAsync(connectionId, cancellationToken).ConfigureAwait(false)
			?? throw new InvalidOperationException($"Engine '{connectionId}' no longer exists.");
		if (!registry.TryGetProvider(stored.Endpoint, out var provider))
		{
			throw new InvalidOperationException(Unregistered(stored));
		}

		if (provider.Definition.Setup.SupportsEdit == InferenceSupport.Unsupported)
		{
			throw new NotSupportedException($"{provider.Definition.Setup.Implementation.DisplayName} does not support editing an entry.");
		}

		var engine = await EngineAsync(connectionId, provider, false, cancellationToken).ConfigureAwait(false);
		var name = new ConnectionName(stored.DisplayName);
		var saved = JsonSerializer.Deserialize<TensorModelPackDefinition>(stored.TensorEngine!.Definition, Json);
		var (manager, models) = await ManagerAsync(provider, name, engine.Instance, saved, cancellationToken).ConfigureAwait(false);
		try
		{
			var settings = await manager.OpenAsync(new SetupConfigurationIdentity(SetupChangeIntent.Edit, connectionId, stored.Version), engine.Configuration, cancellationToken).ConfigureAwait(false);
			return new(manager, settings, provider.Definition.Setup, connectionId, name, models);
		}
		catch
		{
			await models.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>
	/// Indicates whether a Hugging Face read token is stored in the operating-system credential store.
	/// </summary>
	/// <param name="cancellationToken">Cancels the operation.</param>
	/// <returns><c>true</c> when a token is stored; otherwise <c>false</c>.</returns>
	public async Task<bool> HasHuggingFaceTokenAsync(CancellationToken cancellationToken = default)
		=> !string.IsNullOrEmpty(await credentials.GetAsync(HuggingFaceTokenName, cancellationToken).ConfigureAwait(false));

	/// <summary>
	/// Stores or removes the Hugging Face read token used for authenticated model downloads.
	/// </summary>
	/// <param name="token">The token, or <c>null</c>/empty to remove the stored one.</param>
	/// <param name="cancellationToken">Cancels the operation.</param>
	/// <returns>A task that completes when the credential store has been updated.</returns>
	public async Task SetHuggingFaceTokenAsync(string? token, CancellationToken cancellationToken = default)
	{
		// Blank or whitespace input deletes the stored token instead of storing an empty one.
		if (string.IsNullOrWhiteSpace(token))
		{
			await credentials.DeleteAsync(HuggingFaceTokenName, cancellationToken).ConfigureAwait(false);
			return;
		}

		// The token is trimmed so pasted surrounding whitespace does not end up in the bearer
		// header.
		await credentials.SetAsync(HuggingFaceTokenName, token.Trim(), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Stops a running engine before its entry is removed.
	/// </summary>
	/// <param name="connectionId">The connection identifier.</param>
	/// <param name="cancellationToken">Cancels removal.</param>
	/// <returns>A task that completes when removal has finished.</returns>
	public async Task RemoveAsync(string connectionId, CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
		// Removal takes the same gate as start and save, so it cannot run in the middle of an
		// EngineAsync or a commit.
		using var _ = await EnterAsync(connectionId, cancellationToken).ConfigureAwait(false);
		// The slot is cleared before the catalog entry is deleted, so the process is stopped even
		// if the removal below fails.
		var removed = Publish(_.Slot, null, null);
		if (removed is not null)
		{
			await RetireAsync(removed).ConfigureAwait(false);
		}

		await connections.RemoveAsync(connectionId, cancellationToken).ConfigureAwait(false);
	}

	/// <inheritdoc/>
	public async Task<IReadOnlyList<LlmSelfHostEngine>> ListEnginesAsync(CancellationToken cancellationToken = default)
	{
		var result = new List<LlmSelfHostEngine>();
		result.AddRange((await connections.ListAsync(cancellationToken).ConfigureAwait(false))
			.Where(connection => connection.TensorEngine is not null && GeneratesText(connection.Endpoint))
			.Select(connection => new LlmSelfHostEngine(connection.Id, connection.DisplayName)));
		return result;
	}

	/// <inheritdoc/>
	public async Task<ILlmInference> GetInferenceAsync(
		string engineId,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(engineId);
		var entry = await EntryAsync(engineId, cancellationToken).ConfigureAwait(false)
			?? throw new InferenceException(InferenceFailureCode.ModelUnavailable, $"Engine '{engineId}' does not exist.");
		if (!registry.TryGetProvider(entry.Endpoint, out var provider))
		{
			throw new InferenceException(InferenceFailureCode.ModelUnavailable, Unregistered(entry));
		}

		if (!GeneratesText(provider))
		{
			throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"Engine '{entry.DisplayName}' does not generate text.");
		}

		var engine = await EngineAsync(engineId, provider, true, cancellationToken).ConfigureAwait(false);
		return new EntryView(engine, engine.Chat!, engineId, token => Models.IsInstalledAsync(provider.Definition.ModelStoreKey, engine.Configuration.Model, token));
	}

	/// <inheritdoc/>
	public async Task PrepareAsync(
		string connectionId,
		Func<string, Task> notice,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
		ArgumentNullException.ThrowIfNull(notice);
		var entries = await connections.ListAsync(cancellationToken).ConfigureAwait(false);
		var route = entries.SingleOrDefault(connection => connection.Id == connectionId);
		// Only self-host routes that point to another entry are prepared. Engine entries
		// themselves and other transports return without action.
		if (route is null || route.Transport != LlmTransport.SelfHost || route.TensorEngine is not null)
		{
			return;
		}

		var entry = entries.SingleOrDefault(connection => connection.Id == route.Endpoint && connection.TensorEngine is not null)
			?? throw new InvalidOperationException($"The engine '{route.DisplayName}' names no longer exists. Choose another engine in its settings.");
		if (!registry.TryGetProvider(entry.Endpoint, out var provider))
		{
			throw new InvalidOperationException(Unregistered(entry));
		}

		if (!GeneratesText(provider))
		{
			throw new InvalidOperationException($"{entry.DisplayName} does not generate text. Choose a text engine in the settings of '{route.DisplayName}'.");
		}

		var engine = await EngineAsync(entry.Id, provider, true, cancellationToken).ConfigureAwait(false);
		var chat = engine.Chat!;
		// A model whose capabilities have been read needs no load and no notices.
		if (chat.Ready)
		{
			return;
		}

		var model = engine.Configuration.Model.ModelId;
		// Drivers are offered before the first notice, ahead of the potentially slow load.
		drivers.OfferForModelLoad();
		await notice($"Loading {entry.DisplayName} ({model}). A model can take a minute or more to load.").ConfigureAwait(false);
		try
		{
			await engine.LoadAsync(cancellationToken).ConfigureAwait(false);
			await chat.ReadyAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			throw new InvalidOperationException($"{entry.DisplayName} could not load {model}: {error.Message}", error);
		}

		await notice($"{entry.DisplayName} is loaded.").ConfigureAwait(false);
	}

	/// <summary>Resolves a tensor engine entry to the self-hosted embedding inference the agent embeds with.</summary>
	/// <param name="engineId">The self-host engine identifier.</param>
	/// <param name="cancellationToken">Cancels opening.</param>
	/// <returns>The embedding inference.</returns>
	/// <exception cref="InferenceException">The entry is missing, its engine does not embed, or embedding is unavailable.</exception>
	public async Task<IEmbeddingInference> GetEmbeddingInferenceAsync(
		string engineId,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(engineId);
		var entry = await EntryAsync(engineId, cancellationToken).ConfigureAwait(false)
			?? throw new InferenceException(InferenceFailureCode.ModelUnavailable, $"Engine '{engineId}' does not exist.");
		if (!registry.TryGetProvider(entry.Endpoint, out var provider))
		{
			throw new InferenceException(InferenceFailureCode.ModelUnavailable, Unregistered(entry));
		}

		if (!provider.Definition.Setup.Implementation.Tasks.Contains(InferenceTask.Embedding))
		{
			throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"Engine '{entry.DisplayName}' does not embed text.");
		}

		// The cast holds because CreateAsync builds a RemoteEmbeddingInstance for a provider with
		// TextEmbedding and without TextGeneration. A provider with both would get a text instance
		// here.
		return (RemoteEmbeddingInstance)(await EngineAsync(engineId, provider, true, cancellationToken).ConfigureAwait(false)).Instance;
	}

	/// <summary>
	/// Describes the embedding engine's text contract.
	/// </summary>
	/// <param name="engineId">The configured engine entry.</param>
	/// <param name="cancellationToken">Cancels the lookup.</param>
	/// <returns>The engine description, or <c>null</c> when its saved model is not a text-embedding backend.</returns>
	internal async Task<EmbeddingModelInfo?> DescribeEmbeddingAsync(string engineId, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(engineId);
		var entry = await EntryAsync(engineId, cancellationToken).ConfigureAwait(false);
		if (entry?.TensorEngine is null || !registry.TryGetProvider(entry.Endpoint, out var provider)
			|| !provider.Definition.Setup.Implementation.Tasks.Contains(InferenceTask.Embedding))
		{
			return null;
		}

		var pack = JsonSerializer.Deserialize<TensorModelPackDefinition>(entry.TensorEngine.Definition, Json);
		TensorEmbeddingArchitecture? architecture;
		// The architecture is assigned inside the condition, so a pack without a known embedding
		// architecture returns null with nothing built.
		if (pack is null || (architecture = TensorEmbeddingModels.ArchitectureOf(pack)) is null)
		{
			return null;
		}

		return new EmbeddingModelInfo(new ModelRoute(entry.Id, "tensor-engine", pack.Key.ModelId), architecture.Fingerprint(pack), architecture.NativeDimensions, architecture.SupportedDimensions, architecture.MaximumInputTokens);
	}

	/// <summary>Runs one request on the named engine.</summary>
	internal async Task<EmbeddingResult> EmbedAsync(
		string engineId,
		EmbeddingRequest request,
		bool waitForLoad,
		CancellationToken cancellationToken)
	{
		var inference = await GetEmbeddingInferenceAsync(engineId, cancellationToken).ConfigureAwait(false);
		var instance = (RemoteEmbeddingInstance)inference;
		// Find reads the slot again without the gate. If the engine was retired after
		// GetEmbeddingInferenceAsync, the request fails as ModelNotFound.
		var engine = Find(engineId) ?? throw new InferenceException(InferenceFailureCode.ModelUnavailable, $"Engine '{engineId}' stopped.");
		if (engine.Loaded is null)
		{
			// Without waitForLoad, the load runs with CancellationToken.None, so cancelling this
			// request does not abandon a load that later requests may need.
			var load = engine.LoadAsync(waitForLoad ? cancellationToken : CancellationToken.None);
			if (!waitForLoad && !load.IsCompleted)
			{
				// The continuation observes the fault of a load nobody awaits. Only completions
				// that are neither successful nor cancelled reach it.
				_ = load.ContinueWith(task => task.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
				throw new EmbeddingUnavailableException(EmbeddingUnavailableReason.Loading, $"The embedding engine '{engineId}' is loading.");
			}

			await load.ConfigureAwait(false);
		}

		return await instance.EmbedAsync(request, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Returns the capabilities of the model an engine has loaded.</summary>
	/// <param name="engineId">The engine identifier.</param>
	/// <param name="modelId">A model identifier, or <c>null</c> for the loaded model.</param>
	/// <returns>The capabilities, or <c>null</c> when that model is not ready.</returns>
	public LlmCapabilities? GetCapabilities(string engineId, string? modelId) => Find(engineId)?.Chat?.Capabilities(modelId);

	/// <summary>Releases every running engine.</summary>
	/// <returns>A task that completes after the engine processes stop.</returns>
	public async ValueTask DisposeAsync()
	{
		Engine[] running;
		TensorModelStore? closed;
		// Slots are emptied under the lock so that no new lookup sees a running engine. Processes
		// are stopped outside the lock.
		using (var _ = sync.EnterScope())
		{
			running = slots.Values.Select(slot => slot.Engine).OfType<Engine>().ToArray();
			closed = models;
			foreach (var slot in slots.Values)
			{
				slot.Engine = null;
				slot.Revision = null;
				// A gate that is still held or awaited is not disposed here. The holder's later
				// Leave disposes it, because the slot is no longer current.
				if (slot.Users == 0)
				{
					slot.Gate.Dispose();
				}
			}

			slots.Clear();
		}

		// Engines retire in parallel, so shutdown takes as long as the slowest process, not the
		// sum of all of them.
		await Task.WhenAll(running.Select(RetireAsync)).ConfigureAwait(false);
		if (closed is not null)
		{
			await closed.DisposeAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Lets Setup decide whether this host can save a manager's change.
	/// </summary>
	/// <param name="provider">The provider that owns the manager.</param>
	/// <param name="name">The connection name.</param>
	/// <param name="changes">The staged values and fingerprint.</param>
	/// <param name="cancellationToken">Cancels coordination.</param>
	/// <returns>The commit result.</returns>
	private async Task<SetupCommitResult> CommitAsync(
		ITensorEngineProvider provider,
		ConnectionName name,
		TensorSetupChanges changes,
		CancellationToken cancellationToken)
	{
		var implementationId = provider.Definition.Setup.Implementation.Id;
		if (changes.Configuration.ImplementationId != implementationId)
		{
			throw new InvalidOperationException($"A {provider.Definition.Setup.Implementation.DisplayName} entry cannot save another engine's configuration.");
		}

		var configuration = JsonSerializer.SerializeToElement(changes.Configuration, Json);
		var definition = JsonSerializer.SerializeToElement(changes.Definition, Json);
		Lease entry;
		try
		{
			// A cancelled wait for the gate is reported as a canceled commit, not thrown.
			// Cancellation after entry still throws.
			entry = await EnterAsync(changes.Identity.Id, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return new(SetupCommitState.Cancelled);
		}

		using (entry)
		{
			var result = await connections.CommitEngineAsync(changes.Identity, name.Value, implementationId, new TensorEngineRecord(configuration, definition), cancellationToken).ConfigureAwait(false);
			// Only a saved commit touches the running engine. Conflicts and rejections leave it as
			// it was.
			if (result.State != SetupCommitState.Committed)
			{
				return result;
			}

			var running = entry.Slot.Engine;
			if (running is null)
			{
				return result;
			}

			// For identical options, the running process is kept and only the revision is moved to
			// the new saved version.
			if (running.Configuration == changes.Configuration)
			{
				Publish(entry.Slot, running, result.Version);
				return result;
			}

			// For changed options, the process is retired and not restarted. The next EngineAsync
			// call builds it from the saved copy.
			Publish(entry.Slot, null, null);
			await RetireAsync(running).ConfigureAwait(false);
			return result;
		}
	}

	/// <summary>
	/// Composes the manager for a provider: its own setup, an entry-scoped model list over this host's installed models, and the shared data access.
	/// </summary>
	private async Task<(TensorSettingsManager Manager, EngineModelList Models)> ManagerAsync(
		ITensorEngineProvider provider,
		ConnectionName name,
		RemoteModelInstance? instance,
		TensorModelPackDefinition? saved,
		CancellationToken cancellationToken)
	{
		var models = await EngineModelList.CreateAsync(Models, provider.Definition.ModelStoreKey, saved, SubscribeModelListAsync, cancellationToken).ConfigureAwait(false);
		var installed = Models.View(provider.Definition.ModelStoreKey);
		// Only instances of these Inference interfaces are given to the manager to drive. Any
		// other instance is passed as null.
		var slotDriven = instance is ITensorLlmInference or ITensorDecisionInference or ITensorImageInference or ITensorSpeechToTextInference or ITensorEmbeddingInference
			? instance
			: null;
		if (instance is ITensorSpeechToTextInference)
		{
			Serilog.Log.Warning(
				"Engine {EngineId} ({Kind}): {Reason} The editor loads and unloads the engine; its speech runs answer unsupported",
				instance.Id,
				provider.Definition.Setup.Implementation.DisplayName,
				"Speech runs over engine processes need Inference speech serializers (DSA-671).");
		}

		return (provider.CreateSettingsManager(
			new Target(this, provider, name),
			installed,
			models,
			slotDriven,
			Models.Source,
			null,
			probe), models);
	}

	/// <summary>
	/// Loads one current saved entry from the durable catalog.
	/// </summary>
	/// <param name="connectionId">The connection identifier.</param>
	/// <param name="cancellationToken">Cancels the catalog call.</param>
	/// <returns>The tensor engine entry, or <c>null</c> when it is absent.</returns>
	private async Task<StoredConnection?> EntryAsync(
		string connectionId,
		CancellationToken cancellationToken)
	{
		var list = await connections.ListAsync(cancellationToken).ConfigureAwait(false);
		return list.SingleOrDefault(connection => connection.Id == connectionId && connection.TensorEngine is not null);
	}

	/// <summary>
	/// Returns the engine for the saved entry, replacing it when its configuration changed.
	/// </summary>
	private async Task<Engine> EngineAsync(
		string connectionId,
		ITensorEngineProvider provider,
		bool replaceStopped,
		CancellationToken cancellationToken)
	{
		Engine? created = null;
		// The per-connection gate serializes lookup, retirement and creation, so two callers
		// cannot both start a process for one entry.
		using var _ = await EnterAsync(connectionId, cancellationToken).ConfigureAwait(false);
		var stored = await EntryAsync(connectionId, cancellationToken).ConfigureAwait(false)
			?? throw new InvalidOperationException($"Engine '{connectionId}' no longer exists.");
		var configuration = Saved(stored);
		var running = _.Slot.Engine;
		if (running is not null)
		{
			// An engine is reused when either the saved version or the configuration matches, so a
			// save that left options unchanged keeps the running process.
			if (_.Slot.Revision == stored.Version || running.Configuration == configuration)
			{
				// When replaceStopped is true, an engine whose process has ended is retired and
				// rebuilt. The editor passes false, so it keeps the stopped instance.
				if (!replaceStopped || !running.Stopped)
				{
					Publish(_.Slot, running, stored.Version);
					return running;
				}
			}

			// Clearing the slot before awaiting RetireAsync means Find and EngineStates stop
			// returning the old engine while it shuts down.
			Publish(_.Slot, null, null);
			await RetireAsync(running).ConfigureAwait(false);
		}

		created = await CreateAsync(stored, configuration, provider, cancellationToken).ConfigureAwait(false);
		// The handler is attached before Publish, so status reports arriving right after
		// publication reach Observe. It also raises the change signal that subscribers listen to.
		created.Instance.EngineStatusChanged += (_, status) =>
		{
			created.Observe(status);
			changes.Send();
		};
		Publish(_.Slot, created, stored.Version);
		return created;
	}

	/// <summary>
	/// Converts the durable copy into Inference's setup options.
	/// </summary>
	private static TensorSetupConfiguration Saved(StoredConnection stored)
		=> JsonSerializer.Deserialize<TensorSetupConfiguration>(stored.TensorEngine!.Configuration, Json)
			?? throw new InvalidOperationException($"Engine '{stored.Id}' has no saved configuration.");

	/// <summary>
	/// Builds an engine and its protocol-based instance.
	/// </summary>
	private async Task<Engine> CreateAsync(
		StoredConnection stored,
		TensorSetupConfiguration configuration,
		ITensorEngineProvider provider,
		CancellationToken cancellationToken)
	{
		var definition = JsonSerializer.Deserialize<TensorModelPackDefinition>(stored.TensorEngine!.Definition, Json)
			?? throw new InvalidOperationException($"Engine '{stored.Id}' has no saved model.");
		var implementationId = provider.Definition.Setup.Implementation.Id;
		// Both the stored endpoint and the configuration must name this provider, so one kind's
		// options are never started by another kind.
		if (stored.Endpoint != implementationId || configuration.ImplementationId != implementationId)
		{
			throw new InvalidOperationException($"Engine '{stored.DisplayName}' is saved for {stored.Endpoint} but its configuration names {configuration.ImplementationId}.");
		}

		// The configured model must match the saved manifest. StartEngineAsync loads the
		// configured key.
		if (configuration.Model != definition.Key)
		{
			throw new InvalidOperationException($"Engine '{stored.DisplayName}' names model {configuration.Model} but its saved manifest is {definition.Key}.");
		}

		var starter = new RemoteEngineStart((model, onStatus, token) => StartEngineAsync(stored.Id, configuration, provider, model, onStatus, token));
		RemoteModelInstance instance;
		ChatModel? chat = null;
		// Text generation is checked first, so a provider with several tasks is treated as a text
		// engine.
		if (GeneratesText(provider))
		{
			var llm = new RemoteLlmInstance(stored.Id, configuration.Backend, starter, provider.Definition.Setup.Implementation, configuration.Model);
			chat = new(stored.Id, llm);
			instance = llm;
		}
		else if (provider.Definition.Setup.Implementation.Tasks.Contains(InferenceTask.Embedding))
		{
			instance = new RemoteEmbeddingInstance(stored.Id, configuration.Backend, starter, provider.Definition.Setup.Implementation);
		}
		else if (provider.Definition.Setup.Implementation.Tasks.Contains(InferenceTask.Decision))
		{
			instance = new RemoteDecisionInstance(stored.Id, configuration.Backend, starter, provider.Definition.Setup.Implementation);
		}
		else if (provider.Definition.Setup.Implementation.Tasks.Contains(InferenceTask.ImageGeneration))
		{
			instance = new RemoteImageInstance(stored.Id, configuration.Backend, starter, provider.Definition.Setup.Implementation);
		}
		else if (provider.Definition.Setup.Implementation.Tasks.Contains(InferenceTask.SpeechTranscription))
		{
			instance = new RemoteSpeechInstance(stored.Id, configuration.Backend, starter, provider.Definition.Setup.Implementation);
		}
		else
		{
			instance = new RemoteModelInstance(stored.Id, configuration.Backend, starter);
		}

		return new Engine(stored.Id, instance, configuration, chat);
	}

	/// <summary>
	/// Resolves the installed pack, prepares a working directory and starts a process.
	/// </summary>
	private async Task<RemoteTensorEngine> StartEngineAsync(
		string connectionId,
		TensorSetupConfiguration saved,
		ITensorEngineProvider provider,
		TensorModelKey model,
		Action<EngineStatus> onStatus,
		CancellationToken cancellationToken)
	{
		var (definition, store) = await Models.RequireInstalledAsync(provider.Definition.ModelStoreKey, model, cancellationToken).ConfigureAwait(false);
		// The configuration sent to the process names the model requested at start, which can
		// differ from the saved one.
		var configuration = saved with { Model = model };
		var resources = await settings.ReadDefaultTempLocationAsync(cancellationToken).ConfigureAwait(false);
		var directory = Path.Combine(PluginTemporaryStore.Ensure(resources, "com.dortevel.agent.inference", "engines"), connectionId);
		// The working directory is wiped on every start, so a new process never sees files a
		// previous run left behind.
		if (Directory.Exists(directory))
		{
			Directory.Delete(directory, true);
		}

		Directory.CreateDirectory(directory);
		var initialize = new EngineInitialize(
			3,
			binding.LibraryVersion,
			connectionId,
			configuration.ImplementationId,
			JsonSerializer.SerializeToElement(configuration, TensorJson.SetupConfiguration),
			JsonSerializer.SerializeToElement(definition, TensorJson.ModelPack),
			store,
			directory,
			drivers.Rid,
			[]);
		return await RemoteTensorEngine.StartAsync(
			launcher,
			drivers,
			"ggml",
			binding.Launch(EngineProcessPurpose.Engine),
			initialize,
			binding.Options with { OnStatus = onStatus },
			cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Waits for an entry's one sequence of process actions.
	/// </summary>
	/// <param name="connectionId">The stable connection identifier.</param>
	/// <param name="cancellationToken">Cancels waiting, not a queued action.</param>
	/// <returns>A lease whose disposal lets the next action enter.</returns>
	private async Task<Lease> EnterAsync(string connectionId, CancellationToken cancellationToken)
	{
		Slot slot;
		using (var scope = sync.EnterScope())
		{
			// The slot is created on first use and Users is counted under the lock, so Leave
			// cannot remove it between lookup and wait.
			if (!slots.TryGetValue(connectionId, out slot!))
			{
				slots.Add(connectionId, slot = new());
			}

			slot.Users++;
		}

		try
		{
			await slot.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			// A cancelled or failed wait still undoes its Users count, but does not release a gate
			// it never took.
			Leave(connectionId, slot, false);
			throw;
		}

		return new(this, connectionId, slot);
	}

	/// <summary>
	/// Releases a waiter's use and removes an idle slot when it is still current.
	/// </summary>
	private void Leave(string connectionId, Slot slot, bool acquired)
	{
		if (acquired)
		{
			slot.Gate.Release();
		}

		using var _ = sync.EnterScope();
		// The slot stays while another caller holds it or waits on it.
		if (--slot.Users > 0)
		{
			return;
		}

		var current = slots.GetValueOrDefault(connectionId);
		// An idle slot with a published engine stays, so Find and EngineStates keep seeing the
		// running process.
		if (current == slot && slot.Engine is not null)
		{
			return;
		}

		// A slot that DisposeAsync has already replaced or removed is not removed again by this
		// id, but its gate is still disposed.
		if (current == slot)
		{
			slots.Remove(connectionId);
		}

		slot.Gate.Dispose();
	}

	/// <summary>
	/// Installs the current process and reports a state transition.
	/// </summary>
	private Engine? Publish(Slot slot, Engine? engine, string? revision)
	{
		Engine? replaced;
		using (var _ = sync.EnterScope())
		{
			replaced = slot.Engine;
			slot.Engine = engine;
			slot.Revision = revision;
		}

		// Subscribers hear only about a real change of the published engine. Changing only the
		// revision sends nothing.
		if (!ReferenceEquals(replaced, engine))
		{
			changes.Send();
		}

		return replaced;
	}

	/// <summary>
	/// Returns the current core model store.
	/// </summary>
	private TensorModelStore Models
	{
		get
		{
			using var _ = sync.EnterScope();
			// The store is built lazily, once, under the lock. DisposeAsync takes the built one
			// and disposes it.
			return models ??= new(settings, registry.Definitions.Select(definition => ProviderFor(definition.Setup.Implementation.Id)).ToArray(), AccessAsync, ModelsChanged);
		}
	}

	/// <summary>
	/// Rescans the model stores at host initialization.
	/// </summary>
	internal Task InitializeModelsAsync(CancellationToken cancellationToken) => Models.RescanAsync(cancellationToken);

	/// <summary>
	/// Wakes engine-setting editors when their available choices changed.
	/// </summary>
	private void ModelsChanged()
	{
		changes.Send();
		modelList.Send();
	}

	/// <summary>
	/// Returns read authority for an originating site.
	/// </summary>
	private async Task<TensorSourceCredential?> AccessAsync(
		Uri origin,
		CancellationToken cancellationToken)
	{
		// The stored token is sent only to huggingface.co. Every other origin gets no credential.
		var token = string.Equals(origin.Host, "huggingface.co", StringComparison.OrdinalIgnoreCase)
			? await credentials.GetAsync(HuggingFaceTokenName, cancellationToken).ConfigureAwait(false)
			: null;
		// A missing or empty stored value yields no credential, so the download proceeds without
		// authentication.
		return string.IsNullOrEmpty(token) ? null : TensorSourceCredential.Bearer(token);
	}

	/// <summary>
	/// Finds a currently running engine.
	/// </summary>
	private Engine? Find(string engineId)
	{
		using var _ = sync.EnterScope();
		return slots.GetValueOrDefault(engineId)?.Engine;
	}

	/// <summary>
	/// Returns the registered provider for an implementation, or reports one this application does not carry.
	/// </summary>
	private ITensorEngineProvider ProviderFor(string implementationId) => registry.TryGetProvider(implementationId, out var provider)
		? provider
		: throw new InvalidOperationException($"Engine kind '{implementationId}' is not registered in this application.");

	/// <summary>
	/// Reports whether an implementation generates text, and is therefore a self-host route.
	/// </summary>
	/// <param name="implementationId">The implementation to check.</param>
	/// <returns>Whether it generates text.</returns>
	private bool GeneratesText(string implementationId)
		=> registry.TryGetProvider(implementationId, out var provider) && GeneratesText(provider);

	/// <summary>
	/// Reports whether an implementation generates text, and is therefore a self-host route.
	/// </summary>
	private static bool GeneratesText(ITensorEngineProvider provider)
		=> provider.Definition.Setup.Implementation.Tasks.Contains(InferenceTask.TextGeneration);

	/// <summary>
	/// Names an entry whose implementation no bundled or installed connector provides.
	/// </summary>
	private static string Unregistered(StoredConnection entry)
		=> $"{entry.DisplayName} runs engine kind '{entry.Endpoint}', which is not registered in this application. The entry is kept unchanged.";

	private static async Task RetireAsync(Engine engine)
	{
		try
		{
			// A stop that fails because the engine is already stopping is logged and ignored. The
			// instance is still disposed.
			await engine.Instance.StopAsync().ConfigureAwait(false);
		}
		catch (InvalidOperationException error)
		{
			Serilog.Log.Debug("Engine {EngineId} was already stopping ({ErrorType})", engine.Id, error.GetType().FullName);
		}

		await engine.Instance.DisposeAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// A per-connection gate and publication point.
	/// </summary>
	private sealed class Slot
	{
		/// <summary>
		/// Gets the gate that serializes process actions.
		/// </summary>
		public SemaphoreSlim Gate { get; } = new(1, 1);

		/// <summary>
		/// Gets or sets the published process, or <c>null</c> while publishing is clearing it.
		/// </summary>
		public Engine? Engine { get; set; }

		/// <summary>
		/// Gets or sets the durable version represented by <see cref="Engine"/>.
		/// </summary>
		public string? Revision { get; set; }

		/// <summary>
		/// Gets or sets the entries that hold or await this slot.
		/// </summary>
		public int Users { get; set; }
	}

	/// <summary>
	/// Releases one entry's use of its slot exactly once.
	/// </summary>
	private sealed class Lease(RemoteEngineHost host, string connectionId, Slot slot) : IDisposable
	{
		private int released;

		/// <summary>
		/// Gets the entry's connection slot.
		/// </summary>
		public Slot Slot => slot;

		/// <summary>
		/// Releases the gate and removes the slot when no one holds or awaits it.
		/// </summary>
		public void Dispose()
		{
			// Interlocked.Exchange makes repeated disposal release the gate only once.
			if (Interlocked.Exchange(ref released, 1) == 0)
			{
				host.Leave(connectionId, slot, true);
			}
		}
	}

	/// <summary>
	/// One running engine process and its observed state.
	/// </summary>
	private sealed class Engine(
		string id,
		RemoteModelInstance instance,
		TensorSetupConfiguration configuration,
		ChatModel? chat)
	{
		private readonly Lock sync = new();
		private TensorModelKey? loaded;
		private TaskCompletionSource? loading;
		private bool stopped;
		private (InferenceEngineState State, string? Reason) observed = (InferenceEngineState.Unloaded, null);

		/// <summary>
		/// Gets the platform connection identifier.
		/// </summary>
		public string Id => id;

		/// <summary>
		/// Gets the engine-kind-neutral instance.
		/// </summary>
		public RemoteModelInstance Instance => instance;

		/// <summary>
		/// Gets the opaque options it started with.
		/// </summary>
		public TensorSetupConfiguration Configuration => configuration;

		/// <summary>
		/// Gets the loaded chat surface, when this engine generates text.
		/// </summary>
		public ChatModel? Chat => chat;

		/// <summary>
		/// Gets the observed backend model, or <c>null</c> while it is not loaded.
		/// </summary>
		public TensorModelKey? Loaded
		{
			get
			{
				using var _ = sync.EnterScope();
				return loaded;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the engine process has ended.
		/// </summary>
		public bool Stopped
		{
			get
			{
				using var _ = sync.EnterScope();
				return stopped;
			}
		}

		/// <summary>
		/// Gets the latest observed state without starting or accepting work.
		/// </summary>
		public (InferenceEngineState State, string? Reason) Observed
		{
			get
			{
				using var _ = sync.EnterScope();
				return observed;
			}
		}

		/// <summary>
		/// Asks the process to load its chosen model and resolves when that load succeeds or fails.
		/// </summary>
		/// <param name="cancellationToken">Cancels waiting, not the load.</param>
		public Task LoadAsync(CancellationToken cancellationToken)
		{
			TaskCompletionSource? waiter;
			bool request;
			using (var _ = sync.EnterScope())
			{
				if (loaded is not null)
				{
					return Task.CompletedTask;
				}

				// Only the caller that creates the completion source sends the load request.
				// Concurrent callers share the same pending task, so one process never receives
				// two load requests while the first is pending.
				request = loading is null;
				// RunContinuationsAsynchronously keeps the continuations of a waiter that Settle
				// completes off the status callback's thread, so work that awaits a load never
				// runs inside Observe.
				waiter = loading ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
			}

			if (request)
			{
				_ = RequestLoadAsync();
			}

			// WaitAsync cancels only this caller's wait. The shared load keeps running, and other
			// waiters still get its outcome.
			return waiter.Task.WaitAsync(cancellationToken);
		}

		/// <summary>
		/// Connects every lifecycle report to its terminal outcome.
		/// </summary>
		public void Observe(TensorEngineStatus status)
		{
			using (var _ = sync.EnterScope())
			{
				// The lifecycle state is mapped outside the switch below, so EngineStates reports
				// even the transitional states that change nothing else.
				observed = status.State switch
				{
					TensorEngineState.Ready or TensorEngineState.Loaded => (InferenceEngineState.Loaded, null),
					TensorEngineState.Failed => (InferenceEngineState.Failed, status.Error?.Message ?? "The engine failed."),
					TensorEngineState.Unloading or TensorEngineState.Stopping => (InferenceEngineState.Stopping, null),
					TensorEngineState.Unloaded or TensorEngineState.Stopped => (InferenceEngineState.Unloaded, null),
					_ => (InferenceEngineState.Loading, null)
				};
			}

			switch (status.State)
			{
				case TensorEngineState.Ready or TensorEngineState.Loaded:
					// A Ready report without a model completes no waiter and leaves loaded null.
					// Callers keep waiting until a report names the model.
					if (status.Model is { } model)
					{
						// Capabilities start loading before loaded is set, so ReadyAsync finds a
						// pending read once LoadAsync has resolved.
						chat?.Loaded(model);
						using (var _ = sync.EnterScope())
						{
							loaded = model;
						}

						Settle(null);
					}

					break;
				case TensorEngineState.Failed:
					using (var _ = sync.EnterScope())
					{
						loaded = null;
					}

					chat?.Unloaded();
					Settle(status.Error ?? new InvalidOperationException("The engine failed."));
					break;
				case TensorEngineState.Stopped:
					using (var _ = sync.EnterScope())
					{
						loaded = null;
						// Only Exited and Crashed set stopped. EngineAsync with replaceStopped
						// then builds a new engine instead of reusing this one.
						stopped = true;
					}

					chat?.Unloaded();
					Settle(new InvalidOperationException("The engine stopped."));
					break;
				case TensorEngineState.Unloading:
				case TensorEngineState.Unloaded:
					using (var _ = sync.EnterScope())
					{
						loaded = null;
					}

					chat?.Unloaded();
					break;
			}
		}

		/// <summary>
		/// Starts an unstarted process and asks it to load its pinned model.
		/// </summary>
		private async Task RequestLoadAsync()
		{
			try
			{
				await instance.StartAsync().ConfigureAwait(false);
				await instance.LoadAsync(configuration.Model).ConfigureAwait(false);
			}
			catch (Exception error) when (error is InferenceException or InvalidOperationException)
			{
				Settle(error);
			}
		}

		private void Settle(Exception? error)
		{
			TaskCompletionSource? waiter;
			using (var _ = sync.EnterScope())
			{
				// Clearing loading under the lock lets the next LoadAsync after a failure create a
				// new request instead of awaiting a task that has already faulted.
				waiter = loading;
				loading = null;
			}

			if (error is null)
			{
				// This is a TrySet call because a waiter can be settled twice, once by a status
				// report and once by a failed request. The later outcome is then ignored.
				waiter?.TrySetResult();
			}
			else
			{
				waiter?.TrySetException(error);
			}
		}
	}

	/// <summary>
	/// Tracks the loaded model and its capabilities for one text engine.
	/// </summary>
	private sealed class ChatModel(string id, ITensorLlmInference inference)
	{
		private readonly Lock sync = new();
		private TensorModelKey? model;
		private Task<LlmCapabilities>? read;

		/// <summary>Gets the Inference contract whose generation this delegates to.</summary>
		public ITensorLlmInference Inference => inference;

		/// <summary>Gets a value indicating whether the loaded model's capabilities have been read.</summary>
		public bool Ready
		{
			// This is false while the read is running or has faulted, so PrepareAsync reloads
			// after a failed capability read.
			get { using var _ = sync.EnterScope(); return read is { IsCompletedSuccessfully: true }; }
		}

		/// <summary>Stores the loaded descriptor and starts reading its capabilities.</summary>
		public void Loaded(TensorModelKey loaded)
		{
			using var _ = sync.EnterScope();
			model = loaded;
			// Task.Run keeps the capability request off the status callback. A later Loaded or
			// Unloaded replaces read, and Capabilities then ignores the older result.
			read = Task.Run(() => ReadAsync(loaded));
		}

		/// <summary>Clears the model and its capability read.</summary>
		public void Unloaded()
		{
			using var _ = sync.EnterScope();
			model = null;
			read = null;
		}

		/// <summary>Returns capabilities of the loaded model, or <c>null</c> while loading, after a load failure, or once the model has changed.</summary>
		/// <param name="modelId">The model being asked about; <c>null</c> means whatever is loaded.</param>
		/// <returns>The capabilities, or <c>null</c> when they are unavailable or belong to a different model.</returns>
		public LlmCapabilities? Capabilities(string? modelId)
		{
			using var _ = sync.EnterScope();
			// Capabilities are returned only when the caller's model id matches the loaded one.
			// For example, asking about "b" while "a" is loaded returns null.
			return model is not null && (modelId is null || modelId == model.ModelId) && read is { IsCompletedSuccessfully: true }
				? read.Result
				: null;
		}

		/// <summary>
		/// Waits for the readiness read, or fails for a model the engine reported unloaded.
		/// </summary>
		/// <param name="cancellationToken">Cancels waiting, not the read.</param>
		public Task ReadyAsync(CancellationToken cancellationToken)
		{
			Task<LlmCapabilities>? pending;
			using (var _ = sync.EnterScope())
			{
				pending = read;
			}

			// If the engine reported Unloaded before this call, read is null and the call fails at
			// once instead of waiting forever.
			return pending?.WaitAsync(cancellationToken) ?? Task.FromException(new InvalidOperationException("The engine is not loaded."));
		}

		/// <summary>Reads capabilities for the named, pinned model.</summary>
		private async Task<LlmCapabilities> ReadAsync(TensorModelKey loaded)
		{
			try
			{
				return await inference.GetCapabilitiesAsync(loaded.ModelId).ConfigureAwait(false);
			}
			catch (Exception error) when (error is InferenceException or InvalidOperationException)
			{
				Serilog.Log.Warning("Engine {EngineId} loaded {Model} but its capabilities could not be read ({ErrorType})", id, loaded, error.GetType().FullName);
				throw;
			}
		}
	}

	/// <summary>
	/// Adapts the shared tensor manager to this concrete process host.
	/// </summary>
	private sealed class Target(RemoteEngineHost host, ITensorEngineProvider provider, ConnectionName name) : ISetupCommitTarget<TensorSetupChanges>
	{
		/// <summary>
		/// Commits the staged backend configuration and pinned model.
		/// </summary>
		public Task<SetupCommitResult> CommitAsync(
			TensorSetupChanges changes,
			CancellationToken cancellationToken = default)
			=> host.CommitAsync(provider, name, changes, cancellationToken);
	}

	/// <summary>
	/// Presents one entry's configured model without showing another entry's models.
	/// </summary>
	private sealed class EntryView(
		Engine entry,
		ChatModel chat,
		string engineId,
		Func<CancellationToken, Task<bool>> installed) : ILlmInference
	{
		public InferenceImplementationDescriptor Descriptor => chat.Inference.Descriptor;

		public Task<LlmCapabilities> GetCapabilitiesAsync(string? modelId = null, CancellationToken cancellationToken = default)
			=> chat.Inference.GetCapabilitiesAsync(modelId, cancellationToken);

		public async Task<IReadOnlyList<LlmModelInfo>> ListModelsAsync(CancellationToken cancellationToken = default)
		{
			// An entry whose model is no longer installed lists nothing, not even what the engine
			// process reports.
			if (!await installed(cancellationToken).ConfigureAwait(false))
			{
				return Array.Empty<LlmModelInfo>();
			}

			var list = new List<LlmModelInfo>();
			list.AddRange((await chat.Inference.ListModelsAsync(cancellationToken).ConfigureAwait(false))
				.Where(IsEntryModel));
			return list;
		}

		public async Task<IReadOnlyList<LlmModelInfo>> RefreshModelsAsync(CancellationToken cancellationToken = default)
		{
			if (!await installed(cancellationToken).ConfigureAwait(false))
			{
				return Array.Empty<LlmModelInfo>();
			}

			var list = new List<LlmModelInfo>();
			list.AddRange((await chat.Inference.RefreshModelsAsync(cancellationToken).ConfigureAwait(false))
				.Where(IsEntryModel));
			return list;
		}

		public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
			LlmInferenceRequest request,
			[System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
		{
			// Streaming is refused until a Ready report has set the loaded model. A load is never
			// started from here.
			if (entry.Loaded is null)
			{
				throw new InferenceException(InferenceFailureCode.ModelUnavailable, $"Engine '{engineId}' is not loaded.");
			}

			await foreach (var item in chat.Inference.StreamAsync(request, cancellationToken).ConfigureAwait(false))
			{
				yield return item;
			}
		}

		/// <summary>
		/// Only the entry's configured model is listed, even if the engine process reports others.
		/// </summary>
		private bool IsEntryModel(LlmModelInfo info) => info.Id == entry.Configuration.Model.ModelId;
	}
}
