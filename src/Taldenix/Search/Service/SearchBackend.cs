/*
 * Runs one start of the search service process and returns its exit code. It takes ownership of
 * the store, then either restores the open request saved by an earlier start or builds a new one
 * by probing the store. Next it loads the opening state, exposes a control host and prepares the
 * store. It then wires the search backend together, commits, and serves until the host drains.
 * Shutdown runs as named steps. The catch block records which phase failed and publishes a startup
 * failure report.
 */
using System.Diagnostics;
using System.Text.Json;
using Taldenix.LocalServices;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;
using Taldenix.Search.Service.Indexing;
using Taldenix.Search.Service.Processing;
using Taldenix.Search.Service.Records;
using Taldenix.Search.Service.Search;
using Taldenix.Search.Service.Sessions;
using Taldenix.Search.Service.Sources;
using Taldenix.Search.Service.Storage;

namespace Taldenix.Search.Service;

internal static class SearchBackend
{
	/// <summary>
	/// Returns 0 when no owner is obtained or when serving ends normally. Returns 1 when the
	/// opening is aborted or drained before commit, or when an exception is caught.
	/// </summary>
	internal static async Task<int> RunAsync(
		ServiceStart start,
		IServicePlatform platform,
		Func<string, SearchInference> createInference,
		CancellationToken token = default)
	{
		// Moves through ownership, opening, backend, commit and serving. The catch block reads it
		// to label the failure and to decide whether to record a backend timing.
		var phase = "ownership";
		// Declared outside the try so the catch block can reach them. Both stay null if the
		// failure happens before they are built.
		SearchStoreOpening? opening = null;
		SearchOpeningControl? control = null;
		// Holds a timestamp only while the backend is being composed. It is reset to null once its
		// timing is recorded, so the catch block can tell "not-run" from "failed".
		long? backendStarted = null;

		try
		{
			await using var owner = await platform.TryOwnAsync(start, token).ConfigureAwait(false);
			// A null owner ends the run with exit code 0, before any store work is done.
			if (owner is null)
			{
				return 0;
			}

			// A startup state on the owner means an earlier start saved its request. That request
			// is restored instead of probing the store again.
			var resumed = owner.StartupState is not null;
			SearchStoreOpenRequest request;
			if (owner.StartupState is { } startup)
			{
				try
				{
					// A null result is turned into a JsonException, so null and malformed JSON
					// both end as the same schema error.
					request = JsonSerializer.Deserialize<SearchStoreOpenRequest>(startup.Value.Span, SearchJson.Options)
						?? throw new JsonException();
				}
				catch (JsonException)
				{
					throw SearchStoreIdentity.SchemaError();
				}

				// The restored request must carry the same operation id as the startup state that
				// holds it.
				if (request.OperationId != startup.Id)
				{
					throw new InvalidDataException("The Memory startup operation does not match its owner input.");
				}
			}
			else
			{
				var reader = await SearchStoreOpening.ReadOwnReaderAsync(start, token).ConfigureAwait(false);
				// With no saved state, the store's current state is probed against the expected
				// store id and reader schema to build a new request.
				var probe = SearchStoreIdentity.Probe(
					owner.StorePath,
					await owner.ReadStoreStateAsync(token).ConfigureAwait(false),
					start.StoreId,
					new SearchStoreProbeRequest(start.AttemptId, start.StoreId, null, null) { ReaderSchema = reader });
				// Values from the recorded commit win. Missing ones fall back to
				// "taldenix.search", this assembly's version and the build digest. A Test image
				// gets a null store id.
				var commit = probe.RecordedCommit;
				request = new SearchStoreOpenRequest(
					start.AttemptId,
					probe.Kind == SearchStoreImageKind.Test ? null : start.StoreId,
					commit?.OwnerPluginId ?? "taldenix.search",
					commit?.OwnerVersion ?? typeof(SearchBackend).Assembly.GetName().Version!.ToString(),
					commit?.OwnerFingerprint ?? start.BuildDigest,
					false)
				{
					ReaderSchema = reader
				};
			}

			// State is loaded before the control and the host exist, so the control is created
			// over an opening that already holds its state.
			await using var storeOpening = new SearchStoreOpening(start, owner);
			await storeOpening.LoadStateAsync(token).ConfigureAwait(false);
			opening = storeOpening;
			var openingControl = new SearchOpeningControl(storeOpening, request, owner);
			control = openingControl;
			await using var host = new ServiceControlHost(
				owner.Epoch,
				SearchOpeningControl.Operations,
				openingControl.HandleAsync,
				owner.StagingPath);
			await owner.PublishAsync(token).ConfigureAwait(false);
			using var peers = new ServicePeerHost(
				owner,
				host,
				openingControl.ReleaseAsync);

			try
			{
				// Until this point the phase is still "ownership". That covers request restore,
				// probing and host setup.
				phase = "opening";
				await storeOpening.PrepareAsync(request, token).ConfigureAwait(false);
				backendStarted = Stopwatch.GetTimestamp();
				// The phase is still "opening" here, but backendStarted is set. A failed cast is
				// therefore recorded as a failed backend timing.
				var contexts = (MemoryDbContextFactory)storeOpening.Contexts;
				phase = "backend";

				await using var log = new SearchLog();

				// Publishes an empty "search.changed" event. Any publishing error is logged and
				// never rethrown, so a failed notification does not fail the change that caused
				// it.
				async ValueTask SignalChangedAsync()
				{
					try
					{
						await host.PublishEventAsync(
							"search.changed",
							JsonSerializer.SerializeToElement(new { }),
							default).ConfigureAwait(false);
					}
					catch (Exception error)
					{
						log.Error("Search could not tell its subscribers that its results changed.", error);
					}
				}

				var store = new StoreDatabase(contexts);
				// The models directory lives under the store path. The embedding and OCR
				// directories live under start.ModelPath. All three are created before use.
				var models = Path.Combine(owner.StorePath, "models");
				var modelPath = start.ModelPath;
				var embeddings = Path.Combine(modelPath, "EmbeddingGemma");
				var ocr = Path.Combine(modelPath, "Tesseract");
				Directory.CreateDirectory(models);
				Directory.CreateDirectory(embeddings);
				Directory.CreateDirectory(ocr);
				await using var inference = createInference(embeddings);

				var files = ServiceComposition.CreateSourceFileSystem();
				var text = ServiceComposition.CreateTextRecognition(Path.Combine(models, "text-recognition"), ocr);
				var media = ServiceComposition.CreateMediaDecoding(
					Path.Combine(models, "media-decoding"),
					Path.Combine(owner.StagingPath, "processing"),
					files);
				// Lists the service's own directories. The catalog, the reconcilers and the
				// monitor all receive it.
				var ownedPaths = new ServiceOwnedPaths(
					files,
					[
						owner.StorePath,
						owner.StagingPath,
						start.RuntimePath,
						start.PackageCachePath,
						models,
						embeddings,
						ocr
					]);
				var catalog = new SourceCatalog(store, files, ownedPaths);
				var works = new SourceWork();
				var git = await ServiceComposition.CreateGitSourceReaderAsync(owner.StorePath, token).ConfigureAwait(false);
				// The processor's OCR-language callback reads processing, but processing needs the
				// indexer, which needs the processor. The callback throws NullReferenceException
				// if it runs before processing is assigned.
				ProcessingConfigurationStore? processing = null;
				var processor = new ContentProcessor(
					inference.Engine,
					inference.Model.ModelId,
					ServiceComposition.CreatePdfEngine(),
					ServiceComposition.CreateDocumentFormats(),
					media,
					text,
					async cancellationToken =>
						(await processing!.ReadAsync(cancellationToken).ConfigureAwait(false)).Value?.OcrLanguages
						?? throw new IOException("OCR settings could not be read."));
				var itemContent = new ItemContent(files, git, processor);
				var attachmentLinker = new AttachmentLinker(store, files);
				using var indexer = new IndexWorker(
					store,
					processor,
					itemContent,
					attachmentLinker,
					log);
				// This assignment closes the cycle between the processor, its callback, processing
				// and the indexer.
				processing = new ProcessingConfigurationStore(store, text, indexer);
				var engines = new ProcessingEngines(text, media, indexer, inference.StatusAsync, log);
				var transcripts = new TranscriptStore(contexts, owner.StagingPath, store)
				{
					Indexed = indexer.Signal
				};
				var content = new ContentReader(store, start.StoreId, itemContent);
				// The last argument reports whether work is still waiting in works for the given
				// id.
				var search = new IndexedSearch(
					store,
					start.StoreId,
					new SemanticSearch(inference.Engine, inference.Model.ModelId, inference.InstalledAsync),
					content,
					id => works.Waiting(id).Any);
				var dispatcher = new SearchRequestDispatcher(
					catalog,
					processing,
					engines,
					transcripts,
					search,
					content,
					memories: new MemoryRecords(store),
					fileTranscripts: new FileTranscripts(store),
					log: log);
				// The dispatcher reaches the control only after every service it uses has been
				// built.
				openingControl.Prepared(dispatcher);
				storeOpening.RecordTiming("backend", Stopwatch.GetElapsedTime(backendStarted.Value), "succeeded", "nested", true);
				backendStarted = null;
				phase = "commit";
				// A fresh start always commits here. A resumed start commits only if the opening
				// holds a receipt; otherwise it just waits below.
				if (!resumed || storeOpening.Receipt is not null)
				{
					await openingControl.CommitAsync(token).ConfigureAwait(false);
				}

				// If anything other than Committed finishes first (an abort or a drain), peers and
				// host are torn down in order and the method returns 1.
				var completed = await Task.WhenAny(
						openingControl.Committed,
						openingControl.Aborted,
						host.Draining)
					.WaitAsync(token).ConfigureAwait(false);
				if (completed != openingControl.Committed)
				{
					await peers.StopAcceptingAsync().ConfigureAwait(false);
					await host.DisposeAsync().ConfigureAwait(false);
					await peers.JoinPeersAsync().ConfigureAwait(false);
					return 1;
				}

				// Awaiting Committed again rethrows if that task completed with a fault.
				await openingControl.Committed.ConfigureAwait(false);
				phase = "serving";
				using var indexing = CancellationTokenSource.CreateLinkedTokenSource(token);
				log.Attach(() => host.PublishEventAsync("search.log", JsonSerializer.SerializeToElement(new { }), default));
				// From here on, every store change wakes the indexer and then notifies
				// subscribers.
				store.Changed = () =>
				{
					indexer.Signal();
					return SignalChangedAsync();
				};
				engines.Changed = SignalChangedAsync;

				// Publishes engine status once, when inference initialization returns false and a
				// failure is recorded. The task starts without being awaited; the "embeddings"
				// shutdown step awaits it.
				async Task PublishInferenceFailureAsync()
				{
					if (!await inference.Initialization.ConfigureAwait(false) && inference.Failure is not null)
					{
						await engines.PublishAsync().ConfigureAwait(false);
					}
				}

				var preparedWork = PublishInferenceFailureAsync();
				var sourceWrites = new SourceWrites(store);
				var sourceProblems = new SourceProblems(sourceWrites);
				SourceMonitor? sourceMonitor = null;
				// The callback reads sourceMonitor only when it is invoked. It must not be invoked
				// before the monitor is assigned just below.
				var gitReconciler = new GitReconciler(
					files,
					ownedPaths,
					git,
					sourceWrites,
					works,
					sourceProblems,
					(id, targets, cancellation) => sourceMonitor!.WatchAsync(id, targets, cancellation));
				sourceMonitor = new SourceMonitor(
					store,
					catalog,
					files,
					ownedPaths,
					new SourceReconciler(files, ownedPaths, sourceWrites, gitReconciler, works, sourceProblems),
					gitReconciler,
					works,
					sourceProblems,
					attachmentLinker,
					log);
				using var monitoring = CancellationTokenSource.CreateLinkedTokenSource(token);
				// Task.Run gets CancellationToken.None, so each loop stops only through its own
				// linked source during shutdown.
				var sourceMonitorTask = Task.Run(() => sourceMonitor.RunAsync(monitoring.Token), CancellationToken.None);
				var indexingTask = Task.Run(() => indexer.RunAsync(inference.Initialization, indexing.Token), CancellationToken.None);
				try
				{
					// Serving lasts until the host drains. A cancelled token also ends the wait,
					// without an exception.
					await host.Draining.WaitAsync(token).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (token.IsCancellationRequested)
				{
				}

				// The listed steps are: stop accepting peers, stop the source monitor, then stop
				// indexing, dispose engines and log, close the host and join peers, and finally
				// dispose inference. In each stop step, a cancellation exception from that step's
				// own source is swallowed.
				var shutdown = await ServiceProcessShutdown.RunAsync(
					[
						new(
							"accept",
							cancellation => peers.StopAcceptingAsync()),
						new(
							"sources",
							async cancellation =>
							{
								await monitoring.CancelAsync().ConfigureAwait(false);
								try
								{
									await sourceMonitorTask.ConfigureAwait(false);
								}
								catch (OperationCanceledException) when (monitoring.IsCancellationRequested)
								{
								}
							}),
						new(
							"indexing",
							async cancellation =>
							{
								await indexing.CancelAsync().ConfigureAwait(false);
								try
								{
									await indexingTask.ConfigureAwait(false);
								}
								catch (OperationCanceledException) when (indexing.IsCancellationRequested)
								{
								}
							}),
						new("engines", _ => engines.DisposeAsync().AsTask()),
						new("log", _ => log.DisposeAsync().AsTask()),
						new("subscribers", async cancellation =>
						{
							await host.DisposeAsync().ConfigureAwait(false);
							await peers.JoinPeersAsync().ConfigureAwait(false);
						}),
						new("embeddings", async cancellation =>
						{
							await inference.DisposeAsync().ConfigureAwait(false);
							await preparedWork.ConfigureAwait(false);
						})
					],
					(TimeProvider?)null).ConfigureAwait(false);
				// A failed shutdown exits the process with code 1, so owner completion is never
				// reached.
				if (!shutdown.Succeeded)
				{
					Environment.Exit(1);
				}
			}
			finally
			{
				// Runs on every exit from the inner block. On the abort and drain path, these
				// calls repeat the teardown already done there.
				await peers.StopAcceptingAsync().ConfigureAwait(false);
				await host.DisposeAsync().ConfigureAwait(false);
				await peers.JoinPeersAsync().ConfigureAwait(false);
			}

			// Uses CancellationToken.None so completion still runs after token is cancelled.
			await owner.CompleteAsync(CancellationToken.None).ConfigureAwait(false);
			return 0;
		}
		catch (Exception error)
		{
			// Only failures during opening or backend record the backend timing here. On success
			// it was recorded before commit.
			if (phase is "opening" or "backend")
			{
				opening?.RecordTiming(
					"backend",
					backendStarted is { } started ? Stopwatch.GetElapsedTime(started) : null,
					backendStarted is null ? "not-run" : "failed",
					"nested",
					true);
			}

			control?.Failed(error);
			Trace.TraceError("The search service is unavailable during {0}. {1}", phase, error);
			// The message names the phase and the exception type. The full error goes only to the
			// trace.
			var message = $"The Memory service could not complete {phase} ({error.GetType().Name}).";
			var evidence = opening?.Evidence;
			var failure = new ServiceStartupFailure(
				start.AttemptId,
				start.BuildDigest,
				phase,
				error is ServiceProtocolException protocol ? protocol.Code.ToString() : "StartupFailed",
				error.GetType().FullName ?? error.GetType().Name,
				message,
				Path.Combine(start.RuntimePath, $"startup-{start.AttemptId:D}.log"),
				evidence is null ? null : JsonSerializer.SerializeToUtf8Bytes(evidence, SearchJson.Options));
			try
			{
				await platform.WriteStartupFailureAsync(start, failure, CancellationToken.None).ConfigureAwait(false);
			}
			catch (Exception reportError) when (reportError is IOException or UnauthorizedAccessException or ArgumentException)
			{
				Trace.TraceError("The Memory startup summary could not be published ({0}).", reportError.GetType().Name);
			}

			return 1;
		}
	}
}
