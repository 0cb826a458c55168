/*
 * Turns a text prompt into image bytes. The prompt is encoded once, and a seeded 4096-value
 * Gaussian latent is advanced by a fixed number of Euler steps along the DiT's predicted velocity.
 * The result is then rescaled and decoded by the VAE. The constructor creates one allocator and
 * one DirectContext shared by the text encoder, DiT and VAE, and it reads the stored unconditional
 * embedding and mask that guidance uses. Dispose releases the models before the context and
 * allocator they depend on, and Generate throws once disposed.
 */
using Taldenix.Inference.Tensor.Image.Supra.Direct;
using TensorSharp;
using TensorSharp.Runtime;

namespace Taldenix.Inference.Tensor.Image.Supra;
internal sealed class SupraImageModel : ISupraImageModel
{
    private const float VaeScale = 0.18215f;
    private readonly IAllocator _allocator;
    private readonly IDisposable? _disposableAllocator;
    private readonly DirectContext _context;
    private readonly SupraTextTokenizer _tokenizer;
    private readonly FlanT5Encoder _textEncoder;
    private readonly SupraDiT _dit;
    private readonly StableDiffusionVaeDecoder _vae;
    private readonly SupraTextCondition _unconditional;
    private bool _disposed;

    public SupraImageModel(SupraTextTokenizer tokenizer, IFloatTensorStore textWeights, TorchStateDictionaryFile ditWeights,
        IFloatTensorStore vaeWeights, bool useCuda)
    {
        ArgumentNullException.ThrowIfNull(tokenizer);
        ArgumentNullException.ThrowIfNull(textWeights);
        ArgumentNullException.ThrowIfNull(ditWeights);
        ArgumentNullException.ThrowIfNull(vaeWeights);
        _tokenizer = tokenizer;
        _allocator = useCuda ? new TensorSharp.Cuda.CudaAllocator(0) : new TensorSharp.Cpu.CpuAllocator(BlasEnum.DotNet, "AVX2");
        _disposableAllocator = _allocator as IDisposable;
        _context = new DirectContext(_allocator);
        // If any model or config tensor fails to load, Dispose releases whatever was already built
        // and the exception is rethrown; the null-conditional calls in Dispose cover fields that
        // are still unset.
        try
        {
            _textEncoder = new FlanT5Encoder(_context, textWeights);
            _dit = new SupraDiT(_context, ditWeights);
            _vae = new StableDiffusionVaeDecoder(_context, vaeWeights);
            var extension = ditWeights.ReadFloat32("config.uncond_text");
            var mask = ditWeights.ReadFloat32("config.uncond_mask");
            // Only the leading run of positive mask entries counts as the unconditional prompt
            // length; see PrefixLength.
            var promptLength = PrefixLength(mask);
            _unconditional = new SupraTextCondition(extension, mask, promptLength);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public byte[] Generate(string prompt, long seed, int steps, float guidanceScale, Action<int, int>? stepCompleted,
        Action? decodingStarted, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var condition = _textEncoder.Encode(_tokenizer, prompt);
        var latent = CreateNoise(seed);
        // Time starts at 0 and grows by 1/steps. With steps = 4, the DiT is queried at 0, 0.25,
        // 0.5 and 0.75, and four updates of 0.25 × velocity cover the whole interval.
        var timestep = 1f / steps;
        for (var step = 0; step < steps; step++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var time = step * timestep;
            var prediction = _dit.Predict(latent, time, condition);
            // Above scale 1, a second, unconditional prediction is made and the velocity is pushed
            // away from it. For example, uncond 0.2, cond 0.5 and scale 3 give 0.2 + 3 × 0.3 =
            // 1.1. At scale 1 or below, only the conditional pass runs, which halves the DiT
            // calls.
            if (guidanceScale > 1.0f)
            {
                var unconditional = _dit.Predict(latent, time, _unconditional);
                for (var index = 0; index < latent.Length; index++)
                {
                    var velocity = unconditional[index] + guidanceScale * (prediction[index] - unconditional[index]);
                    latent[index] += timestep * velocity;
                }
            }
            else
            {
                for (var index = 0; index < latent.Length; index++) latent[index] += timestep * prediction[index];
            }

            stepCompleted?.Invoke(step + 1, steps);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The final latent is divided by VaeScale before decoding, and decodingStarted fires only
        // after the last cancellation check has passed.
        for (var index = 0; index < latent.Length; index++) latent[index] /= VaeScale;
        decodingStarted?.Invoke();
        return _vae.Decode(latent);
    }

    public void Dispose()
    {
        // Repeat calls return early, so disposing twice is harmless.
        if (_disposed) return;
        _disposed = true;
        _vae?.Dispose();
        _dit?.Dispose();
        _textEncoder?.Dispose();
        _context.Dispose();
        _disposableAllocator?.Dispose();
    }

    private static int PrefixLength(float[] mask)
    {
        // Counts the leading positive entries, which must be followed only by zeros. For example,
        // [1,1,1,0,0] gives 3, while [0,1] or [1,0,1] throw InvalidDataException.
        var length = 0;
        while (length < mask.Length && mask[length] > 0) length++;
        if (length == 0 || mask.AsSpan(length).ContainsAnyExcept(0f))
            throw new InvalidDataException("Supra unconditional attention mask is not a non-empty prefix mask.");
        return length;
    }

    private static float[] CreateNoise(long seed)
    {
        // The generator is deterministic and fills the buffer in pairs, so the same seed always
        // yields the same noise.
        var generator = new GaussianRandom((ulong)seed);
        var values = new float[4096];
        for (var index = 0; index < values.Length; index += 2)
        {
            (var first, var second) = generator.NextPair();
            values[index] = first;
            if (index + 1 < values.Length) values[index + 1] = second;
        }

        return values;
    }

    private sealed class GaussianRandom(ulong seed)
    {
        private ulong _state = seed;

        /// <summary>
        /// Box–Muller transform: two uniform draws become two standard normal values. u is floored
        /// at double.Epsilon so Log never receives zero.
        /// </summary>
        internal (float First, float Second) NextPair()
        {
            var u = Math.Max(NextUnit(), double.Epsilon);
            var v = NextUnit();
            var radius = Math.Sqrt(-2.0 * Math.Log(u));
            var angle = Math.Tau * v;
            return ((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
        }

        /// <summary>
        /// Keeps the top 53 bits of the 64-bit output and scales them into [0, 1).
        /// </summary>
        private double NextUnit() => (NextUInt64() >> 11) * (1.0 / 9007199254740992.0);

        /// <summary>
        /// Adds a fixed increment to the state, then mixes it with xor-shifts and multiplications.
        /// The state is the only mutable field, so the sequence depends only on the seed.
        /// </summary>
        private ulong NextUInt64()
        {
            _state += 0x9e3779b97f4a7c15UL;
            var z = _state;
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
            z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
            return z ^ (z >> 31);
        }
    }
}
