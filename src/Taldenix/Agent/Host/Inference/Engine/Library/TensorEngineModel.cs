/*
 * Wraps one tensor-library model instance behind the host's engine model interface. LoadAsync
 * builds a service provider from the native plan, registers the model pack, then creates and
 * starts the instance. It waits for the instance's status event to settle, then captures
 * capabilities and a first observation. RunAsync routes each request by its wire kind to text
 * streaming, decision, embedding or image generation, depending on which inference interfaces the
 * instance implements. Status changes after load keep a serialized observation current under a
 * lock, and ShutdownAsync stops and disposes the instance before releasing the pack manager and
 * service provider.
 */
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Common.Image;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Decision;
using Taldenix.Inference.Tensor.Embedding;
using Taldenix.Inference.Tensor.Ggml;
using Taldenix.Inference.Tensor.Image;
using Taldenix.Inference.Tensor.LLM;
using Taldenix.Inference.Tensor.Registry;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Inference.Engine.Library;

/// <summary>
/// Owns the service provider, pack manager and instance handed over by a successful load;
/// ShutdownAsync is what releases them.
/// </summary>
internal sealed class TensorEngineModel : IEngineModel
{
	private readonly ServiceProvider engines;
	private readonly TensorModelPackManager packs;
	private readonly ITensorModelInstance instance;
	/// <summary>
	/// Each of these is the instance cast to one inference interface, or null when it does not
	/// implement it; a null one makes the matching request kind fail as UnsupportedFeature, which
	/// leaves the model loaded.
	/// </summary>
	private readonly ITensorLlmInference? inference;
	private readonly ITensorDecisionInference? decision;
	private readonly ITensorEmbeddingInference? embedding;
	private readonly ITensorImageInference? image;
	/// <summary>
	/// Guards observation, which status-event callbacks write and the Observation getter reads from
	/// other threads.
	/// </summary>
	private readonly Lock sync = new();
	/// <summary>
	/// Holds the latest status or engine observation, already serialized to JSON.
	/// </summary>
	private JsonElement? observation;

	private TensorEngineModel(
		ServiceProvider engines,
		TensorModelPackManager packs,
		ITensorModelInstance instance,
		EngineLoadReport load,
		JsonElement? capabilities)
	{
		this.engines = engines;
		this.packs = packs;
		this.instance = instance;
		inference = instance as ITensorLlmInference;
		decision = instance as ITensorDecisionInference;
		embedding = instance as ITensorEmbeddingInference;
		image = instance as ITensorImageInference;
		Load = load;
		Capabilities = capabilities;
	}

	public EngineLoadReport Load { get; }

	public JsonElement? Capabilities { get; }

	public JsonElement? Observation
	{
		get
		{
			lock (sync)
				return observation;
		}
	}

	// Binds the library's engine kind through the registry, answers a failed
	// load's GGML check by asking the runtime directly, and keeps every refusal
	// already gathered.
	public static async Task<TensorEngineModel> LoadAsync(
		EngineInitialize initialize,
		TensorSetupConfiguration configuration,
		TensorModelPackDefinition definition,
		NativePlan plan,
		bool ggml,
		CancellationToken cancellationToken)
	{
		// Checked before the service provider exists, so a mismatch throws with nothing to
		// dispose.
		if (configuration.ImplementationId != initialize.ImplementationId
			|| configuration.Model != definition.Key)
		{
			throw Failed(initialize, plan.Refusals, "The configuration, model and engine kind of the initialize message do not agree.");
		}

		var engines = TensorEngineLibrary.Engines(plan);
		TensorModelPackManager? packs = null;
		ITensorModelInstance? instance = null;
		// Stays false until the model is about to be returned; while false, the cleanup after the
		// catch releases whatever was created.
		var models = false;
		// Keeps the caught exception so cleanup can run first and the exception can then be
		// rethrown with its original stack.
		object? failure = null;
		try
		{
			var registry = engines.GetRequiredService<TensorEngineRegistry>();
			if (!registry.TryGetProvider(configuration.ImplementationId, out var kind))
			{
				throw Failed(initialize, plan.Refusals, $"Engine kind '{configuration.ImplementationId}' is not in this library release.");
			}

			// The manager starts with an empty catalog and keeps packs in a folder named by the
			// engine kind's store key under the model store.
			packs = new TensorModelPackManager(
				new TensorModelCatalog([]),
				Path.Combine(initialize.ModelStore, kind.Definition.ModelStoreKey),
				access: null);
			await packs.RegisterAsync(definition, cancellationToken).ConfigureAwait(false);

			instance = kind.CreateInstance(packs, configuration.Backend, initialize.ScratchDirectory);

			if (TensorEngineLibrary.GeneratesText(kind) && instance is not ITensorLlmInference)
			{
				throw Failed(initialize, plan.Refusals, $"{kind.Definition.Setup.Implementation.DisplayName} declares text generation but its engine does not generate text.");
			}

			// A null owner skips both the runtime check after a failed load and the candidate
			// lookup for the load report.
			var owner = ggml ? engines.GetRequiredService<GgmlRuntimeOwner>() : null;

			// RunContinuationsAsynchronously keeps the code after the await from running inline on
			// the thread that raises the status event; TrySetResult ignores every settling status
			// after the first.
			var settled = new TaskCompletionSource<TensorEngineStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
			TensorEngineStatus? latest = null;
			// Subscribed before StartAsync and LoadAsync so no status raised during them is
			// missed; latest records every state, not only settling ones.
			instance.EngineStatusChanged += (_, status) =>
			{
				Volatile.Write(ref latest, status);
				switch (status.State)
				{
					case TensorEngineState.Ready:
					case TensorEngineState.Failed:
					case TensorEngineState.Stopped:
						settled.TrySetResult(status);
						break;
				}
			};

			await instance.StartAsync(cancellationToken).ConfigureAwait(false);
			await instance.LoadAsync(configuration.Model, cancellationToken).ConfigureAwait(false);

			// Only Ready, Failed or Stopped complete this wait, and intermediate states only
			// update latest; cancellation here goes through the catch and the cleanup below.
			var loaded = await settled.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
			if (loaded.State != TensorEngineState.Ready)
			{
				var reason = loaded.Error?.Message ?? "The engine did not load the model.";
				// With a GGML owner, the runtime's findings are appended after the plan's
				// refusals; otherwise only the plan's refusals are reported.
				var findings = owner is null
					? plan.Refusals
					: plan.Refusals.Concat(await CheckAsync(owner, plan, configuration, cancellationToken).ConfigureAwait(false)).ToArray();
				throw Failed(initialize, findings, reason);
			}

			// Looks up the plan candidate by the runtime's current candidate ID; with no owner or
			// no match, install and directory stay null in the report.
			var candidate = owner is null ? null : plan.Find(owner.Current?.CandidateId);
			var load = new EngineLoadReport(
				initialize.ConnectionId,
				candidate?.Install,
				candidate?.Directory,
				plan.Refusals,
				DateTimeOffset.UtcNow);

			// The first matching interface wins in this order, so an instance that both generates
			// text and embeds reports only its text-generation capabilities.
			JsonElement? capabilities = instance switch
			{
				ITensorLlmInference llm => EngineWire.WriteCapabilities(await llm.GetCapabilitiesAsync(configuration.Model.ModelId, cancellationToken).ConfigureAwait(false)),
				ITensorDecisionInference deciding => EngineWire.WriteCapabilities(await deciding.GetCapabilitiesAsync(configuration.Model.ModelId, cancellationToken).ConfigureAwait(false)),
				ITensorImageInference drawing => EngineWire.WriteCapabilities(await drawing.GetCapabilitiesAsync(configuration.Model.ModelId, cancellationToken).ConfigureAwait(false)),
				ITensorEmbeddingInference vectors => EngineWire.WriteCapabilities(await vectors.GetCapabilitiesAsync(configuration.Model.ModelId, cancellationToken).ConfigureAwait(false)),
				_ => null,
			};
			var model = new TensorEngineModel(engines, packs, instance, load, capabilities);
			// This second handler keeps the observation current for the model's lifetime; the
			// first stays attached but only updates latest and retries the settled source.
			instance.EngineStatusChanged += (_, status) => model.Observe(status);
			// Seeds the observation with the newest status seen, falling back to the settled one,
			// and the engine's own observation then replaces it.
			model.Observe(Volatile.Read(ref latest) ?? loaded);
			model.Observe(await instance.GetObservationAsync(cancellationToken).ConfigureAwait(false));
			models = true;
			return model;
		}
		catch (Exception error)
		{
			failure = error;
		}

		// On success the returned model owns these resources, so they are released only when no
		// model was returned.
		if (!models)
		{
			// The instance must be stopped before the pack manager it was
			// created with is released.
			if (instance is not null)
				await Retire(instance).ConfigureAwait(false);

			packs?.Dispose();
			await engines.DisposeAsync().ConfigureAwait(false);
		}
		if (failure is not null)
			ExceptionDispatchInfo.Capture((Exception)failure).Throw();
		throw null!;
	}

	public async Task<JsonElement> RunAsync(
		EngineRunContext run,
		Func<JsonElement, CancellationToken, ValueTask> onEvent,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(run);
		ArgumentNullException.ThrowIfNull(onEvent);

		try
		{
			return await RunLibraryAsync(run, onEvent, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (EndsProcess(error))
		{
			throw new EngineModelFailedException(error);
		}
	}

	// Cancellation, an over-long embedding input and a request the engine
	// refused leave the model loaded; any other failure ends it.
	internal static bool EndsProcess(Exception error)
		=> error is not OperationCanceledException
			and not EmbeddingInputTooLongException
			and not InferenceException
			{
				// Only these two codes are exempt; an InferenceException with any other code, such
				// as BackendUnavailable, ends the model.
				Code: InferenceFailureCode.ModelUnavailable or InferenceFailureCode.UnsupportedFeature,
			};

	private async Task<JsonElement> RunLibraryAsync(
		EngineRunContext run,
		Func<JsonElement, CancellationToken, ValueTask> onEvent,
		CancellationToken cancellationToken)
	{
		var request = run.Request;

		// Any other kind, or none, falls through to text generation.
		switch (EngineWire.ReadKind(request))
		{
			case "decision":
				return await DecideAsync(request, cancellationToken).ConfigureAwait(false);
			case "image":
				return await GenerateImagesAsync(run, onEvent, cancellationToken).ConfigureAwait(false);
			case "embed":
				return await EmbedAsync(request, cancellationToken).ConfigureAwait(false);
		}

		var read = EngineWire.ReadRequest(request);
		var text = inference
			?? throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "This engine kind does not generate text.");

		// The backend's own sequence is forwarded unchanged: its deltas carry
		// its own element kinds and its completion is the wire's result.
		LlmInferenceResult? result = null;
		await foreach (var item in text.StreamAsync(read, cancellationToken).ConfigureAwait(false))
		{
			// The completion is held back rather than forwarded, and a later completion replaces
			// an earlier one.
			if (item is LlmCompletionEvent completion)
			{
				result = completion.Result;
				continue;
			}
			if (EngineWire.TryWriteEvent(item, out var frame))
			{
				await onEvent(frame, cancellationToken).ConfigureAwait(false);
				continue;
			}
			// An event with no wire form is logged to standard error and dropped, and the stream
			// continues.
			await Console.Error.WriteLineAsync($"The engine skipped a stream event it has no wire kind for ({item.GetType().FullName}).".AsMemory(), CancellationToken.None).ConfigureAwait(false);
		}
		// A stream that ends without a completion event counts as BackendUnavailable, which EndsProcess
		// treats as fatal.
		return EngineWire.WriteResult(result ?? throw new InferenceException(InferenceFailureCode.BackendUnavailable, "The library stream ended without a completion."));
	}

	private async Task<JsonElement> EmbedAsync(JsonElement request, CancellationToken cancellationToken)
	{
		var read = EngineWire.ReadEmbeddingRequest(request);
		var vectors = embedding
			?? throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "This engine kind does not embed text.");
		try
		{
			// An over-long input comes back as an over-limit result rather than an exception.
			return EngineWire.WriteResult(await vectors.EmbedAsync(read, cancellationToken).ConfigureAwait(false));
		}
		catch (EmbeddingInputTooLongException error)
		{
			return EngineWire.WriteOverLimit(error);
		}
	}

	private async Task<JsonElement> DecideAsync(JsonElement request, CancellationToken cancellationToken)
	{
		var read = EngineWire.ReadDecisionRequest(request);
		var decider = decision
			?? throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "This engine kind does not make decisions.");
		return EngineWire.WriteResult(await decider.DecideAsync(read, cancellationToken).ConfigureAwait(false));
	}

	private async Task<JsonElement> GenerateImagesAsync(
		EngineRunContext run,
		Func<JsonElement, CancellationToken, ValueTask> onEvent,
		CancellationToken cancellationToken)
	{
		var read = EngineWire.ReadImageRequest(run.Request, run.Frames);
		var drawing = image
			?? throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "This engine kind does not generate images.");

		// Unbounded, so Report never blocks the generator or drops a report while generation runs;
		// the loop below is the only reader.
		var reports = Channel.CreateUnbounded<ImageGenerationProgress>(
			new UnboundedChannelOptions { SingleReader = true });

		async Task<ImageGenerationResult> GenerateAsync()
		{
			try
			{
				return await drawing.GenerateAsync(read, new Reports(reports.Writer), cancellationToken).ConfigureAwait(false);
			}
			finally
			{
				// Completing the writer even when generation throws is what ends the read loop
				// below; without it ReadAllAsync would wait indefinitely.
				reports.Writer.TryComplete();
			}
		}

		// Started without awaiting so reports are read while it runs; a generation failure
		// surfaces at the await after the reports are drained.
		var generation = GenerateAsync();

		// Reports go out in the order they were produced, and the reader is
		// drained so the result follows every frame it was announced among.
		await foreach (var report in reports.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
		{
			await onEvent(EngineWire.WriteEvent(report), cancellationToken).ConfigureAwait(false);
		}

		return EngineWire.WriteResult(await generation.ConfigureAwait(false), run.Frames);
	}

	private sealed class Reports(ChannelWriter<ImageGenerationProgress> writer) : IProgress<ImageGenerationProgress>
	{
		/// <summary>
		/// The TryWrite result is discarded, so a report made after the writer completes is
		/// silently dropped.
		/// </summary>
		public void Report(ImageGenerationProgress value)
			=> writer.TryWrite(value);
	}

	public async Task<EngineShutdownResult> ShutdownAsync(CancellationToken cancellationToken)
	{
		try
		{
			// A retirement failure becomes a false result carrying its type and message instead of
			// an exception, and the finally block still releases the packs and the provider.
			await Retire(instance).ConfigureAwait(false);
			return new(true, null);
		}
		catch (Exception error)
		{
			return new(false, $"The library failed while unloading ({error.GetType().FullName}): {error.Message}");
		}
		finally
		{
			packs.Dispose();
			await engines.DisposeAsync().ConfigureAwait(false);
		}
	}

	private void Observe(TensorEngineStatus status)
		=> Observe(new TensorModelObservation(status.Model, status.Backend, status.State, status.At, status.ExpertPlacement));

	private void Observe(TensorModelObservation observed)
	{
		// Serializing outside the lock keeps the lock held only for the reference swap.
		var document = JsonSerializer.SerializeToElement(observed, TensorJson.ModelObservation);
		lock (sync)
			observation = document;
	}

	private static async Task<IReadOnlyList<DriverRefusal>> CheckAsync(
		GgmlRuntimeOwner runtime,
		NativePlan plan,
		TensorSetupConfiguration configuration,
		CancellationToken cancellationToken)
	{
		// Each check gets a fresh GUID, and takes its target RID and build from the plan.
		var attempt = new TensorBackendProbeRequest(
			Guid.NewGuid(),
			configuration.ImplementationId,
			configuration.Backend,
			plan.Plan.TargetRid,
			plan.Plan.Build,
			plan.Identities);
		try
		{
			return TensorEngineLibrary.Refusals(plan, await runtime.CheckAsync(attempt, cancellationToken).ConfigureAwait(false));
		}
		catch (InferenceException error)
		{
			// A runtime that cannot answer adds no findings, so the load failure is still reported
			// with the plan's refusals; other exception types propagate.
			await Console.Error.WriteLineAsync($"The GGML runtime answered no check after a failed load ({error.Code}).".AsMemory(), CancellationToken.None).ConfigureAwait(false);
			return [];
		}
	}

	private static EngineLoadException Failed(
		EngineInitialize initialize,
		IReadOnlyList<DriverRefusal> refusals,
		string message)
		=> new(new(initialize.ConnectionId, null, null, refusals, DateTimeOffset.UtcNow), message);

	private static async Task Retire(ITensorModelInstance instance)
	{
		// Retirement can race a stop already under way, which reports itself
		// by throwing.
		try
		{
			await instance.StopAsync().ConfigureAwait(false);
		}
		catch (InvalidOperationException error)
		{
			await Console.Error.WriteLineAsync($"The engine was already stopping ({error.GetType().FullName}).".AsMemory(), CancellationToken.None).ConfigureAwait(false);
		}
		// Disposal runs whether StopAsync completed or threw InvalidOperationException; any other
		// exception from StopAsync skips it.
		await instance.DisposeAsync().ConfigureAwait(false);
	}
}
