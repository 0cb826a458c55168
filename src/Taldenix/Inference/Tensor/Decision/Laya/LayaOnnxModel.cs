/*
 * Loads an ONNX model into an ONNX Runtime session, repeats the metadata and input-shape checks
 * against the runtime's own view of the model, and runs one forward pass per request. Create is
 * the only way to build an instance; from then on the instance owns the session, and Create
 * disposes it if any check fails. Forward copies a LayaSequence into fixed-size padded tensors and
 * runs the session with cancellation wired to RunOptions. It returns the leading logits plus a
 * probability taken from the second output. After Dispose releases the session, Forward throws
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.ML.OnnxRuntime;

namespace Taldenix.Inference.Tensor.Decision.Laya;

/// <summary>
/// Forward reads TokenIds, MarkerPositions and QuestionType, and both arrays must fit within the
/// model's limits.
/// </summary>
internal readonly record struct LayaSequence(
    int[] TokenIds,
    int[] MarkerPositions,
    string[] OptionIds,
    int QuestionType
);

/// <summary>
/// Logits has one entry per marker passed in; ActionProbability is the first softmax entry of the
/// act_logits output.
/// </summary>
internal readonly record struct LayaModelOutput(float[] Logits, float ActionProbability);

// Owns the validated ONNX Runtime session. Input metadata is checked before
// inference.
internal sealed class LayaOnnxModel : ILayaDecisionModel, IDisposable
{
    /// <summary>
    /// These keys are written into the ONNX custom metadata and are also read by
    /// LayaOnnxMetadata.Validate.
    /// </summary>
    internal const string MaximumLengthKey = "laya.max_len";
    internal const string MaximumOptionsKey = "laya.max_markers";
    internal const string ExportVersionKey = "laya.export_version";
    internal const string SourceHashKey = "laya.source_sha256";

    /// <summary>
    /// This order must match the OrtValue array passed to Run in Forward, because inputs are paired
    /// with these names by position.
    /// </summary>
    private static readonly string[] InputNames =
    {
        "input_ids",
        "attention_mask",
        "marker_pos",
        "marker_mask",
        "qtype",
    };
    /// <summary>
    /// Run returns outputs in this order, so output[0] is logits and output[1] is act_logits.
    /// </summary>
    private static readonly string[] OutputNames = { "logits", "act_logits" };
    private readonly InferenceSession _session;
    private bool _disposed;

    private LayaOnnxModel(
        InferenceSession session,
        int maximumLength,
        int maximumOptions
    )
    {
        _session = session;
        MaximumLength = maximumLength;
        MaximumOptions = maximumOptions;
    }

    public int MaximumLength { get; }
    public int MaximumOptions { get; }

    public static LayaOnnxModel Create(
        string modelPath,
        SessionOptions options,
        int configuredMaximumLength
    )
    {
        // The session is created before the try so the catch can dispose it. Ownership passes to
        // the new instance only when every check succeeds.
        var session = new InferenceSession(modelPath, options);
        try
        {
            var metadata = session.ModelMetadata.CustomMetadataMap;
            var maximumLength = MetadataInt(metadata, MaximumLengthKey);
            var maximumOptions = MetadataInt(metadata, MaximumOptionsKey);
            if (
                !metadata.ContainsKey(ExportVersionKey)
                || !metadata.ContainsKey(SourceHashKey)
            )
            {
                throw new InvalidDataException(
                    $"The Laya model is missing '{ExportVersionKey}' or '{SourceHashKey}' metadata."
                );
            }
            if (maximumLength != configuredMaximumLength)
            {
                throw new InvalidDataException(
                    $"The Laya model accepts {maximumLength} tokens, but the agent configuration declares {configuredMaximumLength}."
                );
            }
            // qtype is not shape-checked; Forward always feeds it a one-element tensor of shape
            // [1].
            RequireShape(session, "input_ids", maximumLength);
            RequireShape(session, "attention_mask", maximumLength);
            RequireShape(session, "marker_pos", maximumOptions);
            RequireShape(session, "marker_mask", maximumOptions);
            return new LayaOnnxModel(session, maximumLength, maximumOptions);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    // Pads to the model's fixed graph shape on each call; the request path
    // does not retain OrtValue tensors between calls.
    public LayaModelOutput Forward(
        LayaSequence sequence,
        CancellationToken cancellationToken
    )
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var tokenCount = sequence.TokenIds.Length;
        var markerCount = sequence.MarkerPositions.Length;
        // Empty or oversized sequences are rejected before any allocation; longer inputs are never
        // truncated.
        if (tokenCount is 0 || tokenCount > MaximumLength)
        {
            throw new ArgumentException(
                $"Laya requires between 1 and {MaximumLength} tokens.",
                nameof(sequence)
            );
        }
        if (markerCount is 0 || markerCount > MaximumOptions)
        {
            throw new ArgumentException(
                $"Laya requires between 1 and {MaximumOptions} decision markers.",
                nameof(sequence)
            );
        }

        var tokens = new long[MaximumLength];
        var attention = new long[MaximumLength];
        // Unused slots keep the fill token id and an attention value of 0. With MaximumLength 4
        // and tokens [7, 8], tokens becomes [7, 8, 50283, 50283] and attention becomes [1, 1, 0,
        // 0].
        Array.Fill(tokens, 50283);
        for (var i = 0; i < tokenCount; i++)
        {
            tokens[i] = sequence.TokenIds[i];
            attention[i] = 1;
        }

        // Padding marker slots keep position 0 with a false mask entry.
        var positions = new long[MaximumOptions];
        var markerAttention = new bool[MaximumOptions];
        for (var i = 0; i < markerCount; i++)
        {
            positions[i] = sequence.MarkerPositions[i];
            markerAttention[i] = true;
        }

        using var runOptions = new RunOptions();
        // Cancelling sets Terminate on the run options so a run in progress can stop. The
        // registration is declared after runOptions, so it is disposed first and the callback can
        // no longer reach disposed options.
        using var cancellation = cancellationToken.Register(
            static state => ((RunOptions)state!).Terminate = true,
            runOptions
        );
        // Each tensor wraps its managed array with shape [1, n], matching the shapes Create
        // verified.
        using var input = OrtValue.CreateTensorValueFromMemory(
            tokens,
            new long[] { 1, MaximumLength }
        );
        using var mask = OrtValue.CreateTensorValueFromMemory(
            attention,
            new long[] { 1, MaximumLength }
        );
        using var markers = OrtValue.CreateTensorValueFromMemory(
            positions,
            new long[] { 1, MaximumOptions }
        );
        using var markerMask = OrtValue.CreateTensorValueFromMemory(
            markerAttention,
            new long[] { 1, MaximumOptions }
        );
        using var question = OrtValue.CreateTensorValueFromMemory(
            new long[] { sequence.QuestionType },
            new long[] { 1 }
        );
        IDisposableReadOnlyCollection<OrtValue> output;
        try
        {
            output = _session.Run(
                runOptions,
                InputNames,
                [input, mask, markers, markerMask, question],
                OutputNames
            );
        }
        catch (OnnxRuntimeException exception)
            when (cancellationToken.IsCancellationRequested)
        {
            // A runtime failure is reported as cancellation only when the token was cancelled;
            // other failures propagate unchanged.
            throw new OperationCanceledException(
                "The Laya evaluation was cancelled.",
                exception,
                cancellationToken
            );
        }
        using (output)
        {
            // Checked again after Run because cancellation can arrive after the run finished, and
            // a late cancel still discards the result.
            cancellationToken.ThrowIfCancellationRequested();
            var logits = output[0].GetTensorDataAsSpan<float>();
            // Only the first markerCount logits belong to real markers; scores for padded slots
            // are dropped.
            var selected = logits[..markerCount].ToArray();
            return new LayaModelOutput(selected, Softmax(output[1].GetTensorDataAsSpan<float>())[0]);
        }
    }

    /// <summary>
    /// Subtracts the maximum before exponentiating so large logits don't overflow. For [2, 0]:
    /// exp(0) = 1 and exp(-2) ≈ 0.135, the sum is ≈ 1.135, giving ≈ [0.881, 0.119]. An empty span
    /// yields an empty array.
    /// </summary>
    internal static float[] Softmax(ReadOnlySpan<float> logits)
    {
        var maximum = float.NegativeInfinity;
        foreach (var value in logits)
            maximum = MathF.Max(maximum, value);
        var probabilities = new float[logits.Length];
        var sum = 0f;
        for (var i = 0; i < logits.Length; i++)
        {
            probabilities[i] = MathF.Exp(logits[i] - maximum);
            sum += probabilities[i];
        }
        for (var i = 0; i < probabilities.Length; i++)
            probabilities[i] /= sum;
        return probabilities;
    }

    public void Dispose()
    {
        // A second call returns without touching the already disposed session.
        if (_disposed)
            return;
        _disposed = true;
        _session.Dispose();
    }

    private static int MetadataInt(
        IReadOnlyDictionary<string, string> metadata,
        string key
    )
    {
        // The value must be digits only, positive and within int range, so "0", "-1" and " 8" are
        // all rejected.
        if (
            !metadata.TryGetValue(key, out var value)
            || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var result)
            || result <= 0
        )
        {
            throw new InvalidDataException(
                $"The Laya model has missing or invalid '{key}' metadata."
            );
        }
        return result;
    }

    private static void RequireShape(
        InferenceSession session,
        string input,
        int length
    )
    {
        // The runtime's declared dimensions must be exactly [1, length]; a different rank or any
        // other value fails.
        if (
            !session.InputMetadata.TryGetValue(input, out var metadata)
            || metadata.Dimensions is not { Length: 2 } dimensions
            || dimensions[0] != 1
            || dimensions[1] != length
        )
        {
            throw new InvalidDataException(
                $"The Laya model input '{input}' must have shape [1, {length}]."
            );
        }
    }
}
