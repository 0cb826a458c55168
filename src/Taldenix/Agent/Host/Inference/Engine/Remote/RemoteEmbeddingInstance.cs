/*
 * Embeds text through one model instance on a remote engine. Capabilities come from the JSON the
 * engine reported when it loaded its model. Every embedding run enters a shared gate with a query
 * flag, sends the serialized request, logs and skips any streamed events, and parses the final
 * response. A multi-input document request is split into one run per input, and the results are
 * merged back into a single result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Inference.Engine.Library;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Embedding;
using Serilog;

namespace Taldenix.Agent.Host.Inference.Engine.Remote
{
    /// <summary>
    /// One embedding-model instance in an engine: <see cref="ITensorEmbeddingInference"/> over the
    /// engine's runs. The capabilities are the ones the engine reported for its model.
    /// </summary>
    internal sealed class RemoteEmbeddingInstance(string id, TensorBackendKind backend, RemoteEngineStart start, InferenceImplementationDescriptor descriptor)
        : RemoteModelInstance(id, backend, start), ITensorEmbeddingInference
    {
        /// <summary>
        /// Shared by every call on this instance. Each run enters it with its query flag and calls
        /// Pass in a finally block.
        /// </summary>
        private readonly QueryFirstGate gate = new();

        public InferenceImplementationDescriptor Descriptor => descriptor;

        public Task<EmbeddingCapabilities> GetCapabilitiesAsync(string modelId = null, CancellationToken cancellationToken = default)
        {
            var loaded = Loaded(modelId).Initialized.Capabilities;
            // The pattern accepts any element whose kind is neither Undefined nor Null. An engine
            // that reported nothing therefore fails with UnsupportedFeature instead of being
            // parsed.
            if (loaded is not { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } declared)
                throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"Engine '{Id}' reported no capabilities for its model.");
            return Task.FromResult(EngineWire.ReadEmbeddingCapabilities(declared));
        }

        /// <summary>
        /// A query or a single input runs as one request. Otherwise each input runs as its own request, in order,
        /// and the results are combined into one; an input too long for the engine is reported with its index.
        /// </summary>
        public async Task<EmbeddingResult> EmbedAsync(EmbeddingRequest request, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Inputs);
            bool query = request.Kind == EmbeddingInputKind.Query;
            // A query with several inputs is still sent as one request, and only this path can
            // pass true as the query flag.
            if (query || request.Inputs.Count == 1)
                return await RunAsync(request, query, cancellationToken).ConfigureAwait(false);
            List<EmbeddingResult> parts = new();
            // Runs go one at a time in input order. For example, with three documents, if the
            // second is too long the exception is rethrown naming index 1 with the engine's
            // maximum token count, and the third is never sent.
            for (int index = 0; index < request.Inputs.Count; index++)
            {
                try
                {
                    parts.Add(await RunAsync(request with { Inputs = [request.Inputs[index]] }, false, cancellationToken).ConfigureAwait(false));
                }
                catch (EmbeddingInputTooLongException ex)
                {
                    throw new EmbeddingInputTooLongException([new EmbeddingOverLimitInput(index)], ex.MaximumInputTokens);
                }
            }
            EmbeddingResult first = parts[0];
            // Every part must match the first on fingerprint and dimensions. A mismatch means the
            // engine answered with different models across the runs, so the vectors could not be
            // combined.
            if (parts.Any(part => part.ModelFingerprint != first.ModelFingerprint || part.Dimensions != first.Dimensions))
                throw new InferenceException(InferenceFailureCode.ModelUnavailable, $"Engine '{Id}' changed model during one request.");
            return first with
            {
                Vectors = [.. parts.SelectMany(part => part.Vectors)],
                TruncatedInputs = [.. parts.Select((part, index) => (part, index)).Where(item => item.part.TruncatedInputs.Count > 0).Select(item => item.index)],
                Usage = new(parts.Sum(part => part.Usage.InputTokens)),
                Provenance = first.Provenance with { Elapsed = parts.Aggregate(TimeSpan.Zero, (total, part) => total + (part.Provenance.Elapsed ?? TimeSpan.Zero)) },
            };
        }

        /// <summary>
        /// Runs one request through the gate, where a query goes ahead of documents waiting to be embedded.
        /// </summary>
        private async Task<EmbeddingResult> RunAsync(EmbeddingRequest request, bool query, CancellationToken cancellationToken)
        {
            // Entered before the try block, so Pass runs only after a successful entry.
            await gate.EnterAsync(query, cancellationToken).ConfigureAwait(false);
            try
            {
                // The engine is looked up per run while the gate is held, rather than once per
                // request.
                RemoteTensorEngine engine = Loaded(request.ModelId);
                JsonElement response = await SendRunAsync(engine, EngineWire.WriteRequest(request), (_, _) =>
                {
                    Log.Logger.Warning("Engine {EngineId} sent an event during an embedding; it is skipped", Id);
                    return ValueTask.CompletedTask;
                }, cancellationToken).ConfigureAwait(false);
                return EngineWire.ReadEmbeddingResult(response);
            }
            finally
            {
                gate.Pass();
            }
        }
    }
}
