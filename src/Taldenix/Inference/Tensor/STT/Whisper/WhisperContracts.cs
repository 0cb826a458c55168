/*
 * Loads a leased Whisper model file into a native factory and wraps both in a model that turns
 * float samples into trimmed speech segments. LoadAsync opens the "model" artifact with the length
 * of the definition's first artifact, then runs WhisperRuntime.Load on a pool thread. Once
 * returned, the Model owns the factory and the file and releases both on disposal; if loading
 * fails or is cancelled, the loader releases them itself.
 */
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.STT.Whisper;

internal sealed record WhisperTranscript(IReadOnlyList<SpeechSegment> Segments, string? Language);

internal sealed class WhisperLoader : IWhisperLoader
{
    public async Task<IWhisperModel> LoadAsync(
        TensorModelPackDefinition definition,
        TensorModelPackLease lease,
        TensorBackendKind backend,
        int gpuDevice,
        CancellationToken token)
    {
        var file = await WhisperModelFile.OpenAsync(
            lease.GetRequiredArtifact("model"), definition.Artifacts[0].Length, token).ConfigureAwait(false);
        global::Whisper.net.WhisperFactory? factory = null;
        try
        {
            // Load observes the token itself; passing None here means the delegate is always
            // scheduled, and cancellation surfaces from inside Load.
            var allocated = await Task.Run(
                () => WhisperRuntime.Load(file.Path, backend, gpuDevice, token),
                CancellationToken.None).ConfigureAwait(false);
            factory = allocated.Factory;
            // A cancellation arriving during allocation lands in the catch below, which disposes
            // the new factory and the opened file before rethrowing.
            token.ThrowIfCancellationRequested();
            return new Model(factory, file, allocated.Backend);
        }
        catch
        {
            factory?.Dispose();
            await file.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private sealed class Model(
        global::Whisper.net.WhisperFactory factory,
        WhisperModelFile file,
        TensorBackendKind backend) : IWhisperModel, IAsyncDisposable
    {
        public WhisperModelMetadata Metadata => file.Metadata;

        public TensorBackendKind Backend => backend;

        public async Task<WhisperTranscript> TranscribeAsync(
            float[] samples,
            string language,
            bool translate,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A fresh processor is built per call and disposed at the end, so a model can be
            // transcribed repeatedly from one factory.
            var builder = factory.CreateBuilder().WithLanguage(language);
            if (translate) builder.WithTranslate();
            await using var processor = builder.Build();
            var segments = new List<SpeechSegment>();
            string? detected = null;
            await foreach (var segment in processor.ProcessAsync(samples, token).ConfigureAwait(false))
            {
                segments.Add(new(segment.Text.Trim(), segment.Start, segment.End));
                // Only the first non-blank language is kept; if no segment reports one, the
                // transcript language stays null.
                if (!string.IsNullOrWhiteSpace(segment.Language) && detected is null) detected = segment.Language;
            }
            token.ThrowIfCancellationRequested();
            return new(segments.AsReadOnly(), detected);
        }

        public async ValueTask DisposeAsync()
        {
            // The finally ensures the file is released even when disposing the factory throws.
            try { factory.Dispose(); }
            finally { await file.DisposeAsync().ConfigureAwait(false); }
        }
    }
}
