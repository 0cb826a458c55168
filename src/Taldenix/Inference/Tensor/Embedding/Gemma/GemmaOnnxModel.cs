#if !NoOrtGenAI

using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Tensor.Common;
using Microsoft.ML.OnnxRuntime;

namespace Taldenix.Inference.Tensor.Embedding.Gemma;

/// <summary>Runs pinned Google EmbeddingGemma ONNX artifacts.</summary>
internal sealed class GemmaOnnxModel : IGemmaEmbeddingModel
{
    private readonly GemmaTokenizer _tokenizer;
    private InferenceSession? _vision;
    private InferenceSession? _text;
    private const int MaximumBatchTokens = 1024;

    private GemmaOnnxModel(GemmaTokenizer tokenizer) => _tokenizer = tokenizer;

    internal static GemmaOnnxModel Load(TensorModelPackLease lease, TensorBackendKind backend, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var model = new GemmaOnnxModel(GemmaTokenizer.Load(lease.GetRequiredArtifact("tokenizer")));
        try
        {
            using var options = GemmaOnnxBackend.CreateOptions(backend);
            token.ThrowIfCancellationRequested();
            model._vision = new(lease.GetRequiredArtifact("vision"), options);
            token.ThrowIfCancellationRequested();
            model._text = new(lease.GetRequiredArtifact("model"), options);
            token.ThrowIfCancellationRequested();
            return model;
        }
        catch
        {
            model.Dispose();
            throw;
        }
    }

    public Task<GemmaEmbeddingRun> EmbedAsync(EmbeddingRequest request, TensorModelLifetime.ExecutionLease execution) =>
        Task.Run(() => EmbedCoreAsync(request, execution));

    private async Task<GemmaEmbeddingRun> EmbedCoreAsync(EmbeddingRequest request, TensorModelLifetime.ExecutionLease execution)
    {
        var token = execution.CancellationToken;
        if ((request.Inputs is null) || (request.Inputs.Count == 0) || !Enum.IsDefined(request.Kind))
            throw Invalid("An embedding request needs content and a defined input kind.");
        if (request.Dimensions is { } dims && dims != 768)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "EmbeddingGemma returns 768-dimensional vectors.");
        if (request.Instruction is not null)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "EmbeddingGemma uses its search-result query instruction.");
        var prepared = new PreparedInput[request.Inputs.Count];
        var truncated = new List<int>();
        var overLimit = new List<EmbeddingOverLimitInput>();
        for (var index = 0; index < request.Inputs.Count; index++)
        {
            // Tokenizing long inputs yields between execution slices.
            await execution.YieldAsync().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            prepared[index] = Prepare(request.Inputs[index], request.Kind);
            if (prepared[index].Ids.Length > 8192)
            {
                if (!request.Truncate)
                    overLimit.Add(new(index));
                else
                {
                    var ids = prepared[index].Ids[..8192];
                    prepared[index] = prepared[index] with { Ids = [.. ids[..^1], 1] };
                    truncated.Add(index);
                }
            }
        }
        if (overLimit.Count > 0)
            throw new EmbeddingInputTooLongException(
                overLimit.AsReadOnly(), 8192);
        var result = new float[prepared.Length][];
        var promptTokens = 0;
        foreach (var batch in Batches(prepared))
        {
            token.ThrowIfCancellationRequested();
            var length = batch.Max(index => prepared[index].Ids.Length);
            var ids = new long[batch.Length * length];
            var mask = new long[batch.Length * length];
            var features = new List<float>();
            for (var item = 0; item < batch.Length; item++)
            {
                var value = prepared[batch[item]];
                value.Ids.CopyTo(ids, item * length);
                Array.Fill(mask, 1L, item * length, value.Ids.Length);
                promptTokens += value.Ids.Length;
                if (value.Image is { } image)
                {
                    using var memory = HostMemory();
                    using var patches = OrtValue.CreateTensorValueFromMemory<float>(memory, image.Patches, [1, 2520, 768]);
                    using var positions = OrtValue.CreateTensorValueFromMemory<long>(memory, image.Positions, [1, 2520, 2]);
                    await execution.YieldAsync().ConfigureAwait(false);
                    var output = Run(_vision!, ["pixel_values", "pixel_position_ids"], [patches, positions],
                        "image_features", token);
                    if (output.Length != (value.Ids.Length - 4) * 512)
                        throw new InvalidDataException("The vision encoder returned an unexpected feature shape.");
                    features.AddRange(output);
                }
            }
            using var hostMemory = HostMemory();
            using var idTensor = OrtValue.CreateTensorValueFromMemory<long>(hostMemory, ids, [batch.Length, length]);
            using var maskTensor = OrtValue.CreateTensorValueFromMemory<long>(hostMemory, mask, [batch.Length, length]);
            using var imageTensor = OrtValue.CreateTensorValueFromMemory<float>(hostMemory, features.ToArray(), [features.Count / 512, 512]);
            using var emptyTensor = OrtValue.CreateTensorValueFromMemory<float>(hostMemory, Array.Empty<float>(), [0, 512]);
            await execution.YieldAsync().ConfigureAwait(false);
            var sentences = Run(_text!, ["input_ids", "attention_mask", "image_features", "video_features", "audio_features"],
                [idTensor, maskTensor, imageTensor, emptyTensor, emptyTensor], "sentence_embedding", token);
            if (sentences.Length != batch.Length * 768)
                throw new InvalidDataException("EmbeddingGemma returned an invalid embedding vector.");
            for (var item = 0; item < batch.Length; item++)
                result[batch[item]] =
                    Normalize(sentences.AsSpan(item * 768, 768));
        }
        return new(result.AsReadOnly(), truncated.AsReadOnly(), promptTokens);
    }

    private static IEnumerable<int[]> Batches(PreparedInput[] prepared)
    {
        var batch = new List<int>();
        foreach (var index in Enumerable.Range(0, prepared.Length).OrderBy(index => prepared[index].Ids.Length))
        {
            if (((batch.Count + 1) * prepared[index].Ids.Length) > MaximumBatchTokens)
            {
                if (batch.Count > 0) yield return [.. batch];
                batch.Clear();
            }
            batch.Add(index);
        }
        if (batch.Count > 0) yield return [.. batch];
    }

    private static float[] Normalize(ReadOnlySpan<float> embedding)
    {
        var squared = 0d;
        foreach (var value in embedding) squared += (double)value * value;
        var magnitude = Math.Sqrt(squared);
        if (!double.IsFinite(magnitude) || (magnitude == 0))
            throw new InvalidDataException("EmbeddingGemma returned an invalid embedding vector.");
        var result = new float[embedding.Length];
        for (var index = 0; index < result.Length; index++) result[index] = (float)(embedding[index] / magnitude);
        return result;
    }

    private PreparedInput Prepare(EmbeddingInput input, EmbeddingInputKind kind)
    {
        if (input is TextEmbeddingInput text)
        {
            if (string.IsNullOrWhiteSpace(text.Text)) throw Invalid("An embedding text input cannot be empty.");
            var prompt = kind is EmbeddingInputKind.Query
                ? $"task: search result | query: {text.Text}"
                : $"title: {text.Title ?? "none"} | text: {text.Text}";
            return new([.. _tokenizer.Encode(prompt).Select(id => (long)id)], null);
        }
        if (input is not MediaEmbeddingInput { Media.Data.IsEmpty: false } media)
            throw Invalid("An embedding input requires text or encoded image bytes.");
        if (media.Media.ContentType is not ("image/png" or "image/jpeg"))
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature,
                "EmbeddingGemma accepts PNG and JPEG image inputs.");
        GemmaImageInput image;
        try { image = GemmaImageInput.Prepare(media.Media.Data.ToArray()); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { throw new InferenceException(InferenceFailureCode.InvalidRequest, "The supplied image could not be decoded: " + exception.Message, exception); }
        var soft = image.Width / 48 * (image.Height / 48);
        var ids = new List<long> { 2, 255999 };
        ids.AddRange(Enumerable.Repeat(258880L, soft));
        ids.Add(258882);
        ids.Add(1);
        return new(ids.ToArray(), image);
    }

    private static OrtMemoryInfo HostMemory() =>
        new("Cpu", OrtAllocatorType.DeviceAllocator, 0, OrtMemType.Default);

    private static float[] Run(InferenceSession session, string[] names, OrtValue[] values, string output, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var options = new RunOptions();
        using var registration = token.Register(state => ((RunOptions)state!).Terminate = true, options);
        try
        {
            using var results = session.Run(options, names, values, [output]);
            token.ThrowIfCancellationRequested();
            return results[0].GetTensorDataAsSpan<float>().ToArray();
        }
        catch (OnnxRuntimeException exception) when (token.IsCancellationRequested)
        { throw new OperationCanceledException("The EmbeddingGemma request was cancelled.", exception, token); }
    }

    public void Dispose()
    {
        _text?.Dispose();
        _text = null;
        _vision?.Dispose();
        _vision = null;
    }

    private static InferenceException Invalid(string message) => new(InferenceFailureCode.InvalidRequest, message);

    private sealed record PreparedInput(long[] Ids, GemmaImageInput? Image);
}
#endif
