/*
 * Keeps an installed Whisper checkpoint open for reading after checking its length and header, and
 * converts caller PCM audio into the 16 kHz mono float samples Whisper consumes. OpenAsync returns
 * a WhisperModelFile only after both checks pass, and any failure on the way closes the stream.
 * Normalize first averages interleaved channels into mono, then resamples through NAudio's WDL
 * resampler unless the rate is already 16 kHz. Any non-finite sample, in the input or in the
 * resampled output, is rejected.
 */
using Taldenix.Inference.Common;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Taldenix.Inference.Tensor.STT.Whisper;

internal sealed class WhisperModelFile : IAsyncDisposable
{
    private readonly FileStream _source;
    private bool _disposed;

    public string Path { get; }

    public WhisperModelMetadata Metadata { get; }

    private WhisperModelFile(FileStream source, WhisperModelMetadata metadata)
    {
        _source = source;
        Path = source.Name;
        Metadata = metadata;
    }

    public static async Task<WhisperModelFile> OpenAsync(string path, long expectedLength, CancellationToken token)
    {
        if (!File.Exists(path))
            throw new InvalidDataException("The installed Whisper artifact is missing.");

        // FileShare.Read lets other readers open the file but refuses writers while this handle
        // stays open, so the checked file cannot change under the model.
        var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            if (source.Length != expectedLength)
                throw new InvalidDataException("The Whisper artifact length changed.");
            // This reads the 48-byte header, so the stream is left positioned just past it.
            var metadata = WhisperCompatibility.Inspect(source);
            // Cancellation is only checked after the header has been read, and throwing here still
            // goes through the catch, which closes the stream.
            token.ThrowIfCancellationRequested();
            return new(source, metadata);
        }
        catch
        {
            await source.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// A second call does nothing, because the flag is set before the stream is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;
        await _source.DisposeAsync().ConfigureAwait(false);
    }
}

internal static class WhisperPcm
{
    internal const int MinimumRate = 8_000;
    internal const int MaximumRate = 192_000;
    internal const int MaximumChannels = 8;
    internal const int TargetRate = 16_000;

    internal static float[] Normalize(SpeechAudio audio, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(audio);
        token.ThrowIfCancellationRequested();
        // The channel range is checked before the modulo, so zero channels are rejected without
        // dividing by zero.
        if (audio.SampleRate is < MinimumRate or > MaximumRate || audio.Channels is < 1 or > MaximumChannels || audio.Samples.Length % audio.Channels != 0)
            throw new InferenceException(InferenceFailureCode.InvalidRequest, "PCM requires complete interleaved frames, 1–8 channels and an 8–192 kHz sample rate.");

        var mono = new float[audio.Samples.Length / audio.Channels];
        var source = audio.Samples.Span;
        // Each output frame is the average of its channels, summed in double. For example, stereo
        // samples 0.5 and -0.1 give 0.2.
        for (var index = 0; index < mono.Length; index++)
        {
            // Cancellation is checked once every 4096 frames.
            if (index % 4096 == 0)
                token.ThrowIfCancellationRequested();
            double total = 0;
            for (var channel = 0; channel < audio.Channels; channel++)
            {
                var sample = source[index * audio.Channels + channel];
                if (!float.IsFinite(sample))
                    throw new InferenceException(InferenceFailureCode.InvalidRequest, "PCM samples must be finite.");
                total += sample;
            }
            mono[index] = (float)(total / audio.Channels);
        }
        // Empty input is returned as it is, because there is nothing to resample.
        if (mono.Length == 0 || audio.SampleRate == TargetRate)
            return mono;

        // The resampler pulls from SampleArray until a Read returns 0. For example, 48,000 mono
        // samples at 48 kHz come out as about 16,000 samples.
        var resampler = new WdlResamplingSampleProvider(new SampleArray(mono, audio.SampleRate), TargetRate);
        var output = new List<float>();
        var buffer = new float[4096];
        int read;
        while ((read = resampler.Read(buffer.AsSpan())) != 0)
        {
            token.ThrowIfCancellationRequested();
            for (var index = 0; index < read; index++)
            {
                if (!float.IsFinite(buffer[index]))
                    throw new InferenceException(InferenceFailureCode.InvalidRequest, "PCM cannot be safely resampled.");
                output.Add(buffer[index]);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Exposes a float array as a single-channel IEEE float ISampleProvider at the given rate. It
    /// reads forward only and cannot be rewound.
    /// </summary>
    private sealed class SampleArray(float[] samples, int rate) : ISampleProvider
    {
        private int _position;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);

        public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public int Read(Span<float> buffer)
        {
            // Copies whatever samples remain, up to the buffer size, and returns 0 once the end is
            // reached, which ends the resampling loop.
            var read = Math.Min(buffer.Length, samples.Length - _position);
            samples.AsSpan(_position, read).CopyTo(buffer);
            _position += read;
            return read;
        }
    }
}
