/*
 * Turns encoded image bytes into the planar float tensor the vision encoder reads. Process checks
 * the PNG or JPEG signature, decodes to RGBA, picks a target size with CanvasSize, and hands the
 * pixels to Resize. Resize builds fixed-point bicubic weight tables for each axis and composites
 * alpha over white. It then runs a parallel horizontal pass per source row into a byte buffer,
 * followed by a parallel vertical pass per output row into the result.
 */
using Taldenix.Inference.Common;

namespace Taldenix.Inference.Tensor.Embedding.Gemma;

/// <summary>
/// Converts a PNG or JPEG into the vision encoder's pixel tensor: alpha composited over white,
/// aspect-preserving bicubic resize to a budget of 2520 16px patches on a 48px grid, then
/// planar RGB scaled to <c>p/255</c>.
/// </summary>
internal static class GemmaImagePreprocessor
{
    private const int PatchSize = 16;
    private const int Pooling = 3;
    private const int SoftTokens = 280;
    private const double BicubicSupport = 2.0;
    /// <summary>
    /// Weights are integers scaled by 2^22, so one row of weights sums to about 4194304, and Clip
    /// shifts accumulators right by 22.
    /// </summary>
    private const int BicubicPrecisionBits = 22;

    /// <summary>Decodes, resizes and normalises one picture.</summary>
    internal static (float[] Pixels, int Width, int Height) Process(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (!IsPng(image) && !IsJpeg(image))
        {
            throw new InvalidDataException("EmbeddingGemma reads PNG and JPEG images only.");
        }
        StbImageSharp.ImageResult loaded;
        try
        {
            // Asking for four components makes every decoded pixel RGBA whatever the source
            // format, which the 4-byte stride in CompositeOverWhite and Resize relies on.
            loaded = StbImageSharp.ImageResult.FromMemory(image, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            throw new InvalidDataException("The image could not be decoded: " + error.Message, error);
        }
        CanvasSize(loaded.Width, loaded.Height, out int targetWidth, out int targetHeight);
        return (Resize(loaded.Data, loaded.Width, loaded.Height, targetWidth, targetHeight),
                targetWidth, targetHeight);
    }

    private static bool IsPng(byte[] bytes) => bytes is not null && bytes.Length >= 8 &&
        bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 &&
        bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;

    private static bool IsJpeg(byte[] bytes) => bytes is not null && bytes.Length >= 2 &&
        bytes[0] == 0xFF && bytes[1] == 0xD8;

    /// <summary>
    /// Picks a canvas of about 2520 16px patches (280 soft tokens after the 3x3 pool), keeping the
    /// aspect ratio and flooring both sides to the 48px grid. A side that floors to zero falls back
    /// to one grid cell, with the other side stretched by the aspect ratio up to 280 cells.
    /// </summary>
    private static void CanvasSize(int width, int height, out int targetW, out int targetH)
    {
        // Non-positive dimensions fall back to one 48x48 grid cell instead of dividing by zero
        // below.
        if (width <= 0 || height <= 0)
        {
            targetW = Pooling * PatchSize;
            targetH = Pooling * PatchSize;
            return;
        }
        const long Supremum = (long)SoftTokens * Pooling * Pooling;
        // factor scales the image area to 2520 * 16 * 16 pixels. For 1000x1000, factor =
        // sqrt(645120 / 1000000) ≈ 0.803, so each side is about 803 px; floor(803 / 48) = 16 gives
        // a 768x768 canvas, which is 256 pooled tokens, within the 280 budget.
        double factor = Math.Sqrt(Supremum * (double)PatchSize * PatchSize / ((double)width * height));
        targetH = (int)Math.Floor(factor * height / (Pooling * PatchSize)) * Pooling * PatchSize;
        targetW = (int)Math.Floor(factor * width / (Pooling * PatchSize)) * Pooling * PatchSize;
        // maxSide is 280 * 48 = 13440 px, the longest side a one-cell-thin image can get.
        int maxSide = (int)(Supremum / 9L) * Pooling * PatchSize;
        if (targetH == 0 && targetW == 0)
        {
            targetH = Pooling * PatchSize;
            targetW = Pooling * PatchSize;
            return;
        }
        // Example: 10000x10 gives factor ≈ 2.54; the height of about 25 px floors to zero, so
        // height becomes 48 and width becomes min(1000 * 48, 13440) = 13440.
        if (targetH == 0)
        {
            targetH = Pooling * PatchSize;
            targetW = Math.Min(Math.Max(1, (int)Math.Floor((double)width / height)) *
                Pooling * PatchSize, maxSide);
            return;
        }
        if (targetW == 0)
        {
            targetW = Pooling * PatchSize;
            targetH = Math.Min(Math.Max(1, (int)Math.Floor((double)height / width)) *
                Pooling * PatchSize, maxSide);
        }
    }

    /// <summary>
    /// Blends each pixel with white as c * a + 255 * (1 - a), truncating through the byte cast, and
    /// forces alpha to opaque; fully opaque pixels are copied unchanged. Rows are independent, so
    /// they run in parallel.
    /// </summary>
    private static byte[] CompositeOverWhite(byte[] rgba, int width, int height)
    {
        var result = new byte[width * height * 4];
        Parallel.For(0, height, y =>
        {
            int source = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                int at = source + x * 4;
                int alpha = rgba[at + 3];
                if (alpha == byte.MaxValue)
                {
                    result[at] = rgba[at];
                    result[at + 1] = rgba[at + 1];
                    result[at + 2] = rgba[at + 2];
                }
                else
                {
                    float backing = alpha / 255f;
                    result[at] = (byte)(rgba[at] * backing + 255f * (1f - backing));
                    result[at + 1] = (byte)(rgba[at + 1] * backing + 255f * (1f - backing));
                    result[at + 2] = (byte)(rgba[at + 2] * backing + 255f * (1f - backing));
                }
                result[at + 3] = byte.MaxValue;
            }
        });
        return result;
    }

    /// <summary>PIL's bicubic kernel (a = -0.5).</summary>
    private static double CubicFilter(double x)
    {
        x = Math.Abs(x);
        if (x < 1) return (1.5 * x - 2.5) * x * x + 1;
        // The kernel is 1 at zero, 0 at every nonzero integer and negative between 1 and 2, so
        // filtered values can overshoot 0..255 and need Clip.
        if (x < 2) return (((x - 5) * x + 8) * x - 4) * -0.5;
        return 0;
    }

    /// <summary>
    /// For each output index, bounds holds the first source index and the tap count, and weights
    /// holds that many fixed-point weights in a slot of windowSize entries.
    /// </summary>
    private static void BuildCubicWeights(int srcSize, int dstSize,
        out int[] bounds, out int[] weights, out int windowSize)
    {
        double scale = (double)srcSize / dstSize;
        // When downscaling, the kernel is stretched by the scale so it averages every covered
        // source pixel; upscaling keeps support 2. Example: 1000 to 768 gives scale ≈ 1.302,
        // support ≈ 2.60 and windowSize = 3 * 2 + 1 = 7.
        double filterScale = Math.Max(1, scale);
        double support = BicubicSupport * filterScale;
        windowSize = (int)Math.Ceiling(support) * 2 + 1;
        bounds = new int[dstSize * 2];
        // The product is checked in long; if it exceeds int.MaxValue, weights is left empty and
        // the method throws instead of overflowing the allocation size.
        weights = (long)dstSize * windowSize <= int.MaxValue ? new int[dstSize * windowSize] : [];
        if (weights.Length == 0)
        {
            throw new InvalidDataException(
                $"The resize window is too large for {srcSize} to {dstSize} pixels.");
        }
        var row = new double[windowSize];
        double invFilterScale = 1.0 / filterScale;
        for (int dst = 0; dst < dstSize; dst++)
        {
            // Output centres map to source coordinates at (dst + 0.5) * scale; the window is
            // clamped to the source, so edge pixels get fewer taps.
            double center = (dst + 0.5) * scale;
            int start = Math.Max(0, (int)(center - support + 0.5));
            int end = Math.Min(srcSize, (int)(center + support + 0.5)) - start;
            double total = 0.0;
            int weightAt = dst * windowSize;
            for (int i = 0; i < end; i++)
            {
                double weight = CubicFilter(((start + i) - center + 0.5) * invFilterScale);
                row[i] = weight;
                total += weight;
            }
            for (int i = 0; i < end; i++)
            {
                // Normalising each row to sum to one before quantising keeps flat areas at their
                // value; a zero total leaves the raw weights to avoid dividing by zero.
                double normalised = total != 0 ? row[i] / total : row[i];
                weights[weightAt + i] =
                    (int)Math.Round(normalised * (1 << BicubicPrecisionBits), MidpointRounding.AwayFromZero);
            }
            bounds[dst * 2] = start;
            bounds[dst * 2 + 1] = end;
        }
    }

    private static float[] Resize(byte[] rgba, int srcW, int srcH, int dstW, int dstH)
    {
        BuildCubicWeights(srcW, dstW, out int[] xBounds, out int[] xWeights, out int xWindow);
        BuildCubicWeights(srcH, dstH, out int[] yBounds, out int[] yWeights, out int yWindow);
        byte[] composited = CompositeOverWhite(rgba, srcW, srcH);
        // Holds the horizontal pass as three planes (R, G, B), each srcH rows by dstW columns of
        // clipped bytes.
        var horizontal = new byte[3 * srcH * dstW];
        Parallel.For(0, srcH, sy =>
        {
            long rowBase = (long)sy * srcW;
            for (int x = 0; x < dstW; x++)
            {
                int start = xBounds[x * 2];
                int windowLength = xBounds[x * 2 + 1];
                int weightAt = x * xWindow;
                // Starting at 2^21, half a unit after the shift, makes the later right shift round
                // to nearest instead of truncating.
                int accR = 1 << (BicubicPrecisionBits - 1);
                int accG = accR;
                int accB = accR;
                for (int i = 0; i < windowLength; i++)
                {
                    int weight = xWeights[weightAt + i];
                    int sourceAt = (int)((rowBase + start + i) * 4);
                    accR += weight * composited[sourceAt];
                    accG += weight * composited[sourceAt + 1];
                    accB += weight * composited[sourceAt + 2];
                }
                int at = sy * dstW + x;
                horizontal[at] = Clip(accR);
                horizontal[srcH * dstW + at] = Clip(accG);
                horizontal[2 * srcH * dstW + at] = Clip(accB);
            }
        });
        int outPixels = dstW * dstH;
        var result = new float[3 * outPixels];
        // The vertical pass reads down the intermediate planes with the y weights and writes a
        // channel-major float result, each value divided by 255 into the range 0 to 1.
        Parallel.For(0, dstH, dy =>
        {
            int start = yBounds[dy * 2];
            int windowLength = yBounds[dy * 2 + 1];
            int weightAt = dy * yWindow;
            for (int x = 0; x < dstW; x++)
            {
                for (int channel = 0; channel < 3; channel++)
                {
                    int plane = channel * srcH * dstW;
                    int acc = 1 << (BicubicPrecisionBits - 1);
                    for (int i = 0; i < windowLength; i++)
                    {
                        acc += yWeights[weightAt + i] * horizontal[plane + (start + i) * dstW + x];
                    }
                    result[channel * outPixels + dy * dstW + x] = Clip(acc) / 255f;
                }
            }
        });
        return result;
    }

    /// <summary>
    /// Drops the 22 fraction bits with an arithmetic shift and clamps to 0..255, absorbing bicubic
    /// overshoot.
    /// </summary>
    private static byte Clip(int accumulated) =>
        (byte)Math.Clamp(accumulated >> BicubicPrecisionBits, 0, 255);
}
