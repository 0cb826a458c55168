using System.Runtime.CompilerServices;
using System.Text;
using Taldenix.Inference.Common.Media;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Processing.Engines.Ffmpeg;

/// <summary>
/// Decodes images and sampled video frames through the packed FFmpeg program. Frames come back
/// as PNG images, and pixels as packed RGB read from a PPM rendering.
/// </summary>
internal sealed class FfmpegEngine : PackedEngine, IMediaDecodingEngine
{
    /// <summary>One video frame is taken for every this many seconds of playback.</summary>
    private const int FrameSeconds = 10;

    private readonly string scratchDirectory;

    /// <summary>A platform with no pack gets an engine that reports itself unavailable.</summary>
    internal FfmpegEngine(TensorModelPackDefinition? pack, string folder, string scratchDirectory, ISourceFileSystem files)
        : base("FFmpeg", pack is null ? [] : [new EnginePack(pack, folder)]) => this.scratchDirectory = scratchDirectory;

    public async IAsyncEnumerable<VisualFrame> DecodeImagesAsync(Stream input, string mediaType,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using EngineUse use = await EnterAsync(cancellationToken).ConfigureAwait(false);
        // Video containers may keep their index at the end, so the input is decoded from a file
        // rather than a pipe; the frames are written beside it and read back in order.
        string work = Directory.CreateDirectory(Path.Combine(scratchDirectory, Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            string source = Path.Combine(work, "input");
            await using (FileStream file = File.Create(source))
                await input.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            bool video = mediaType.StartsWith("video/", StringComparison.Ordinal);
            await FfmpegProcess.RunAsync(use.Artifacts["ffmpeg"],
                ["-v", "error", "-i", source, .. video ? new[] { "-vf", $"fps=1/{FrameSeconds}" } : ["-frames:v", "1"],
                 "-f", "image2", Path.Combine(work, "%06d.png")], null, cancellationToken).ConfigureAwait(false);
            foreach (var (frame, index) in Directory.GetFiles(work, "*.png").Order(StringComparer.Ordinal).Select((path, index) => (path, index)))
            {
                byte[] png = await File.ReadAllBytesAsync(frame, cancellationToken).ConfigureAwait(false);
                yield return new VisualFrame(video ? index * FrameSeconds * 1000L : null, null, new BinaryMediaSource("image/png", png));
            }
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }

    public async Task<RgbPixels> ReadPixelsAsync(BinaryMediaSource image, CancellationToken cancellationToken = default)
    {
        await using EngineUse use = await EnterAsync(cancellationToken).ConfigureAwait(false);
        using MemoryStream input = new(image.Data.ToArray(), false);
        byte[] ppm = await FfmpegProcess.RunAsync(use.Artifacts["ffmpeg"],
            ["-v", "error", "-i", "pipe:0", "-frames:v", "1", "-f", "image2pipe", "-vcodec", "ppm", "pipe:1"],
            input, cancellationToken).ConfigureAwait(false);
        // A binary PPM starts "P6", then width, height and the maximum value, each after
        // whitespace, and one whitespace byte before the RGB samples.
        int position = 0;
        string[] header = [Token(), Token(), Token(), Token()];
        if (header[0] != "P6" || !int.TryParse(header[1], out int width) || !int.TryParse(header[2], out int height) ||
            header[3] != "255" || ppm.Length - position - 1 != checked(width * height * 3))
            throw new IOException("The stored media could not be decoded: FFmpeg returned no RGB image.");
        return new RgbPixels(width, height, ppm[(position + 1)..]);

        string Token()
        {
            while (position < ppm.Length && char.IsWhiteSpace((char)ppm[position])) position++;
            int start = position;
            while (position < ppm.Length && !char.IsWhiteSpace((char)ppm[position])) position++;
            return Encoding.ASCII.GetString(ppm, start, position - start);
        }
    }
}
